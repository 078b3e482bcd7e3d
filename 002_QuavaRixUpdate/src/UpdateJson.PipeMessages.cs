/*
 * Describes to System.Text.Json how the pipe request and response messages map to JSON, as part of
 * the UpdateJson serializer context. For PipeRequest there are three parts: a table of
 * per-property metadata, a handler that writes the object straight to a Utf8JsonWriter, and a list
 * of constructor-parameter descriptors used when reading it. Because every PipeRequest property is
 * init-only, reading goes through the parameter list rather than through property setters.
 * PipeResponse metadata is built once per options instance by Create_PipeResponse, and the
 * PipeResponse property caches it. The property indices, JSON names and parameter positions must
 * stay in step across these pieces.
 */
using QuavaRix.Update;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.PrintHelper;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace QuavaRix.Update {
public sealed partial class UpdateJson : JsonSerializerContext {
    /// <summary>
    /// Builds one JsonPropertyInfo per PipeRequest property, in the same order as the positions in
    /// PipeRequestCtorParamInit, so index n here and Position n there describe the same member.
    /// </summary>
    private static JsonPropertyInfo[] PipeRequestPropInit(JsonSerializerOptions options) {
        // The size of 9 must equal the number of entries filled below; a property added to
        // PipeRequest needs a new slot, a new info block and a matching constructor parameter.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

        // Each info block pairs the C# name (PropertyName) with its snake-case wire name
        // (JsonPropertyName). The getter casts the boxed object back to PipeRequest. The setter
        // always throws because the property is init-only, so values read from JSON arrive through
        // the parameterized creator instead.
        JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string> {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PipeRequest),
            Converter = null,
            Getter = static obj => ((PipeRequest) obj).Op,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Op",
            JsonPropertyName = "op",
            AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("Op", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
        };
        // CreatePropertyInfo turns the descriptor into live metadata bound to these options; the
        // reflection lookup in AttributeProviderFactory runs only if something asks for the
        // property's attributes.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Op is the only property marked non-nullable for both get and set, matching IsNullable =
        // false on its constructor parameter; when the options respect nullable annotations, a
        // null op is rejected in either direction.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Protocol is an int, so it is written as a JSON number and a missing value reads as 0.
        JsonPropertyInfoValues<int> info1 = new JsonPropertyInfoValues<int> {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PipeRequest),
            Converter = null,
            Getter = static obj => ((PipeRequest) obj).Protocol,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Protocol",
            JsonPropertyName = "protocol",
            AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("Protocol", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), Type.EmptyTypes, null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

        // Hello, Stage, WhatsAppMessage and WhatsAppPolicy hold nested objects whose own type
        // metadata handles their contents; only the property slot is described here.
        JsonPropertyInfoValues<AppHello> info2 = new JsonPropertyInfoValues<AppHello> {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PipeRequest),
            Converter = null,
            Getter = static obj => ((PipeRequest) obj).Hello,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Hello",
            JsonPropertyName = "hello",
            AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("Hello", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(AppHello), Type.EmptyTypes, null)
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<AppHello>(options, info2);

        JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string> {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PipeRequest),
            Converter = null,
            Getter = static obj => ((PipeRequest) obj).By,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "By",
            JsonPropertyName = "by",
            AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("By", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

        JsonPropertyInfoValues<StageFromMainRequest> info4 = new JsonPropertyInfoValues<StageFromMainRequest> {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PipeRequest),
            Converter = null,
            Getter = static obj => ((PipeRequest) obj).Stage,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Stage",
            JsonPropertyName = "stage",
            AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("Stage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(StageFromMainRequest), Type.EmptyTypes, null)
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<StageFromMainRequest>(options, info4);

        // The C# name WhatsAppMessage appears on the wire as whatsapp_message, so a rename on
        // either side breaks compatibility with the peer at the other end of the pipe.
        JsonPropertyInfoValues<WhatsAppHandOver> info5 = new JsonPropertyInfoValues<WhatsAppHandOver> {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PipeRequest),
            Converter = null,
            Getter = static obj => ((PipeRequest) obj).WhatsAppMessage,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "WhatsAppMessage",
            JsonPropertyName = "whatsapp_message",
            AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("WhatsAppMessage", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(WhatsAppHandOver), Type.EmptyTypes, null)
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<WhatsAppHandOver>(options, info5);

        JsonPropertyInfoValues<WhatsAppPolicy> info6 = new JsonPropertyInfoValues<WhatsAppPolicy> {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PipeRequest),
            Converter = null,
            Getter = static obj => ((PipeRequest) obj).WhatsAppPolicy,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "WhatsAppPolicy",
            JsonPropertyName = "whatsapp_policy",
            AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("WhatsAppPolicy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(WhatsAppPolicy), Type.EmptyTypes, null)
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo<WhatsAppPolicy>(options, info6);

        // After is a long, so values beyond the int range, such as 5000000000, still round-trip as
        // plain JSON numbers.
        JsonPropertyInfoValues<long> info7 = new JsonPropertyInfoValues<long> {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PipeRequest),
            Converter = null,
            Getter = static obj => ((PipeRequest) obj).After,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "After",
            JsonPropertyName = "after",
            AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("After", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(long), Type.EmptyTypes, null)
        };
        properties[7] = JsonMetadataServices.CreatePropertyInfo<long>(options, info7);

        JsonPropertyInfoValues<string> info8 = new JsonPropertyInfoValues<string> {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PipeRequest),
            Converter = null,
            Getter = static obj => ((PipeRequest) obj).Id,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = "id",
            AttributeProviderFactory = static () => typeof(PipeRequest).GetProperty("Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
        };
        properties[8] = JsonMetadataServices.CreatePropertyInfo<string>(options, info8);

        // The library takes ownership of the returned array as the property list for PipeRequest.
        return properties;
    }

    /// <summary>
    /// Writes a PipeRequest without going through the property metadata, always emitting all nine
    /// properties in a fixed order. For example, Op "x", Protocol 2 and After 5 begin as
    /// {"op":"x","protocol":2 and later include "after":5.
    /// </summary>
    private void PipeRequestSerializeHandler(Utf8JsonWriter writer, PipeRequest? value) {
        // A null request becomes the JSON literal null rather than an empty object.
        if (value == null) {
            writer.WriteNullValue();
            return;
        }

        // The PropName_ fields passed below hold the wire names; their spelling must match the
        // JsonPropertyName values set in PipeRequestPropInit, or written JSON would not read back.
        writer.WriteStartObject();
        writer.WriteString(PropName_op, value.Op);
        writer.WriteNumber(PropName_protocol, value.Protocol);
        // Nested objects are written by first emitting the property name and then handing the same
        // writer to that type's own handler, which writes the value in place.
        writer.WritePropertyName(PropName_hello);
        AppHelloSerializeHandler(writer, value.Hello);
        // Utf8JsonWriter.WriteString writes JSON null for a null string, so a null By or Id still
        // appears as "by":null instead of being left out.
        writer.WriteString(PropName_by, value.By);
        writer.WritePropertyName(PropName_stage);
        StageFromMainRequestSerializeHandler(writer, value.Stage);
        writer.WritePropertyName(PropName_whatsapp_message);
        WhatsAppHandOverSerializeHandler(writer, value.WhatsAppMessage);
        writer.WritePropertyName(PropName_whatsapp_policy);
        WhatsAppPolicySerializeHandler(writer, value.WhatsAppPolicy);
        // After is written as a number, never as a string, so readers must expect a numeric token.
        writer.WriteNumber(PropName_after, value.After);
        writer.WriteString(PropName_id, value.Id);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Lists the values the deserializer collects before it creates a PipeRequest.
    /// IsMemberInitializer = true means each value is assigned through the object initializer
    /// rather than passed to a real constructor. Positions 0 to 8 follow the property array order,
    /// and parameters absent from the JSON take their type's default.
    /// </summary>
    private static JsonParameterInfoValues[] PipeRequestCtorParamInit() => [
        new() {
            // Op, Protocol and After are the only entries with IsNullable = false; the two numeric
            // types cannot hold null anyway, and for Op this matches the non-nullable flags set on
            // its property info.
            Name = "Op",
            ParameterType = typeof(string),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new() {
            Name = "Protocol",
            ParameterType = typeof(int),
            Position = 1,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new() {
            Name = "Hello",
            ParameterType = typeof(AppHello),
            Position = 2,
            IsNullable = true,
            IsMemberInitializer = true
        },
        new() {
            Name = "By",
            ParameterType = typeof(string),
            Position = 3,
            IsNullable = true,
            IsMemberInitializer = true
        },
        new() {
            Name = "Stage",
            ParameterType = typeof(StageFromMainRequest),
            Position = 4,
            IsNullable = true,
            IsMemberInitializer = true
        },
        new() {
            Name = "WhatsAppMessage",
            ParameterType = typeof(WhatsAppHandOver),
            Position = 5,
            IsNullable = true,
            IsMemberInitializer = true
        },
        new() {
            Name = "WhatsAppPolicy",
            ParameterType = typeof(WhatsAppPolicy),
            Position = 6,
            IsNullable = true,
            IsMemberInitializer = true
        },
        new() {
            Name = "After",
            ParameterType = typeof(long),
            Position = 7,
            IsNullable = false,
            IsMemberInitializer = true
        },
        new() {
            Name = "Id",
            ParameterType = typeof(string),
            Position = 8,
            IsNullable = true,
            IsMemberInitializer = true
        }
    ];

    /// <summary>
    /// The first read asks Options to resolve the metadata, which comes back through this context's
    /// resolver, and stores it in _PipeResponse; later reads return the cached instance.
    /// </summary>
    public JsonTypeInfo<PipeResponse> PipeResponse {
        get {
            // GetTypeInfo returns the non-generic base type, so the cast is needed to expose the
            // typed JsonTypeInfo<PipeResponse>.
            return _PipeResponse ??= (JsonTypeInfo<PipeResponse>) Options.GetTypeInfo(typeof(PipeResponse));
        }
    }

    /// <summary>
    /// Produces PipeResponse metadata for the given options, either from a converter registered on
    /// those options or from the object description built below.
    /// </summary>
    private JsonTypeInfo<PipeResponse> Create_PipeResponse(JsonSerializerOptions options) {
        // If the options carry a custom converter for PipeResponse, the metadata that wraps that
        // converter is used as is and the object layout below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<PipeResponse>(options, out JsonTypeInfo<PipeResponse> jsonTypeInfo)) {
            // ObjectCreator is null, so the library cannot create an empty PipeResponse and fill
            // it afterwards. It first gathers all values into an object array and then calls the
            // parameterized creator. That creator unboxes slots 0 to 9 in a fixed order (Ok,
            // Error, Status and so on through Last), which must agree with the positions declared
            // by PipeResponseCtorParamInit.
            JsonObjectInfoValues<PipeResponse> objectInfoValues = new JsonObjectInfoValues<PipeResponse> {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = new Func<object[], PipeResponse>(_ => new PipeResponse {
                    Ok = (bool) _[0],
                    Error = (string) _[1],
                    Status = (UpdateStatus) _[2],
                    CloseForUpdate = (bool) _[3],
                    Accepted = (bool) _[4],
                    Reason = (string) _[5],
                    PrintHelper = (PrintHelperPairing) _[6],
                    WhatsApp = (WhatsAppStatus) _[7],
                    WhatsAppResults = (List<WhatsAppResult>) _[8],
                    Last = (long) _[9]
                }),
                PropertyMetadataInitializer = _ => PipeResponsePropInit(options),
                ConstructorParameterMetadataInitializer = PipeResponseCtorParamInit,
                ConstructorAttributeProviderFactory = static () =>
                    typeof(PipeResponse).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Array.Empty<Type>(), null),
                SerializeHandler = PipeResponseSerializeHandler
            };

            // CreateObjectInfo combines the creator, the lazily built property and parameter
            // metadata, and the fast-path SerializeHandler into one type info for these options.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<PipeResponse>(options, objectInfoValues);
            // Setting NumberHandling to default means PipeResponse adds no special rule for
            // numbers written as JSON strings beyond what the options already specify.
            jsonTypeInfo.NumberHandling = default;
        }

        // Runs on both branches, so the returned metadata always records this context as the
        // resolver that produced it, even when it wraps a custom converter.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
}
