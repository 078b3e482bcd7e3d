/*
 * Supplies System.Text.Json metadata on a JsonSerializerContext for two types: the pairing record
 * and the report request. For the pairing record it provides property descriptors, a direct write
 * path and the parameter list used when reading. For the report request it provides a type info
 * that is built on first use and then cached. Writing a pairing goes through
 * PrintHelperPairingSerializeHandler, which emits properties in a fixed order. Reading cannot use
 * the property setters, so values are gathered by parameter position and handed to an object
 * creator. The report request's type info is tied back to this context as its resolver.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.PrintHelper;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Update;

public sealed partial class UpdateJson : JsonSerializerContext
{
    private static JsonPropertyInfo[] PrintHelperPairingPropInit(JsonSerializerOptions options)
    {
        // There is one slot per serialized member. Each slot index equals the Position given for
        // the same member in PrintHelperPairingCtorParamInit, from Enabled at 0 to Paired at 5.
        var properties = new JsonPropertyInfo[6];
        // Each of the six Setter delegates throws because the members are init-only. JSON values
        // therefore reach a new object only through the constructor-parameter path.
        // JsonPropertyName sets the wire name, so Enabled is read and written as "enabled".
        properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PrintHelperPairing),
            Converter = null,
            Getter = static obj => ((PrintHelperPairing)obj).Enabled,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Enabled",
            JsonPropertyName = "enabled",
            AttributeProviderFactory = static () => typeof(PrintHelperPairing).GetProperty("Enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        });
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PrintHelperPairing),
            Converter = null,
            Getter = static obj => ((PrintHelperPairing)obj).Code,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Code",
            JsonPropertyName = "code",
            AttributeProviderFactory = static () => typeof(PrintHelperPairing).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        });
        // Declared as a nullable DateTimeOffset, so a JSON null here maps to no value rather than
        // to a default date.
        properties[2] = JsonMetadataServices.CreatePropertyInfo<DateTimeOffset?>(options, new JsonPropertyInfoValues<DateTimeOffset?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PrintHelperPairing),
            Converter = null,
            Getter = static obj => ((PrintHelperPairing)obj).ExpiresAt,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ExpiresAt",
            JsonPropertyName = "expires_at",
            AttributeProviderFactory = static () => typeof(PrintHelperPairing).GetProperty("ExpiresAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null),
        });
        properties[3] = JsonMetadataServices.CreatePropertyInfo<int>(options, new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PrintHelperPairing),
            Converter = null,
            Getter = static obj => ((PrintHelperPairing)obj).Port,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Port",
            JsonPropertyName = "port",
            AttributeProviderFactory = static () => typeof(PrintHelperPairing).GetProperty("Port", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
        });
        // The list is typed as a read-only interface, which is why it can only be filled through
        // the parameter path and not added to in place.
        properties[4] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<string>>(options, new JsonPropertyInfoValues<IReadOnlyList<string>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PrintHelperPairing),
            Converter = null,
            Getter = static obj => ((PrintHelperPairing)obj).Origins,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Origins",
            JsonPropertyName = "origins",
            AttributeProviderFactory = static () => typeof(PrintHelperPairing).GetProperty("Origins", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
        });
        // Origins is marked non-nullable in both directions. When the options respect nullable
        // annotations, a null from the getter or a JSON null for "origins" is rejected rather than
        // passed through.
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;
        properties[5] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<PairedBrowserInfo>>(options, new JsonPropertyInfoValues<IReadOnlyList<PairedBrowserInfo>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(PrintHelperPairing),
            Converter = null,
            Getter = static obj => ((PrintHelperPairing)obj).Paired,
            Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Paired",
            JsonPropertyName = "paired",
            AttributeProviderFactory = static () => typeof(PrintHelperPairing).GetProperty("Paired", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(IReadOnlyList<PairedBrowserInfo>), global::System.Array.Empty<global::System.Type>(), null),
        });
        // This is the same rule as Origins, applied to the paired-browser list.
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// This is the direct writer used instead of walking the property array. It writes the same six
    /// wire names in the same order as the metadata: enabled, code, expires_at, port, origins,
    /// paired.
    /// </summary>
    private void PrintHelperPairingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::QuavaRix.Update.PrintHelper.PrintHelperPairing? value)
    {
        // A null pairing becomes a bare JSON null instead of an empty object, and nothing else is
        // written.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteBoolean(PropName_enabled, value.Enabled);
        writer.WriteString(PropName_code, value.Code);
        // The name is written on its own because the nested Serialize call writes only a value.
        // Routing through the NullableDateTimeOffset type info writes JSON null when ExpiresAt has
        // no value.
        writer.WritePropertyName(PropName_expires_at);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.ExpiresAt, NullableDateTimeOffset);
        writer.WriteNumber(PropName_port, value.Port);
        writer.WritePropertyName(PropName_origins);
        // Writing the list is delegated to the shared read-only-list handler. Any handling of a
        // null Origins happens there, not here.
        IReadOnlyListStringSerializeHandler(writer, value.Origins);
        writer.WritePropertyName(PropName_paired);
        IReadOnlyListPairedBrowserInfoSerializeHandler(writer, value.Paired);
        // The object is closed only after every nested list has been written, so each nested
        // handler must leave the writer at the same depth it found it.
        writer.WriteEndObject();
    }

    /// <summary>
    /// This gives one parameter per member, marked as member initializers. The reader collects
    /// values into an argument array by Position and then sets them as init-only members, not as
    /// true constructor arguments.
    /// </summary>
    private static JsonParameterInfoValues[] PrintHelperPairingCtorParamInit() => [
        new JsonParameterInfoValues
        {
            // Name matches the property name so the value read for "enabled" lands at Position 0.
            // IsNullable is false for Enabled, Port, Origins and Paired, and true only for Code
            // and ExpiresAt.
            Name = "Enabled",
            ParameterType = typeof(bool),
            Position = 0,
            IsNullable = false,
            IsMemberInitializer = true,
        },new JsonParameterInfoValues
        {
            Name = "Code",
            ParameterType = typeof(string),
            Position = 1,
            IsNullable = true,
            IsMemberInitializer = true,
        },new JsonParameterInfoValues
        {
            Name = "ExpiresAt",
            ParameterType = typeof(DateTimeOffset?),
            Position = 2,
            IsNullable = true,
            IsMemberInitializer = true,
        },new JsonParameterInfoValues
        {
            Name = "Port",
            ParameterType = typeof(int),
            Position = 3,
            IsNullable = false,
            IsMemberInitializer = true,
        },new JsonParameterInfoValues
        {
            Name = "Origins",
            ParameterType = typeof(IReadOnlyList<string>),
            Position = 4,
            IsNullable = false,
            IsMemberInitializer = true,
        },
        new JsonParameterInfoValues
        {
            Name = "Paired",
            ParameterType = typeof(IReadOnlyList<PairedBrowserInfo>),
            Position = 5,
            IsNullable = false,
            IsMemberInitializer = true,
        },
    ];

    /// <summary>
    /// The type info is fetched through Options on first access, which ends up in
    /// Create_ReportRequest, and is then cached in the backing field. Later reads skip the lookup.
    /// </summary>
    public JsonTypeInfo<ReportRequest> ReportRequest => _ReportRequest ??= (JsonTypeInfo<ReportRequest>)Options.GetTypeInfo(typeof(ReportRequest));

    /// <summary>
    /// A converter registered on the options wins over the built-in metadata. Either way, the
    /// returned info is stamped with this context as its resolver.
    /// </summary>
    private JsonTypeInfo<ReportRequest> Create_ReportRequest(JsonSerializerOptions options)
    {
        // The helper reports true when the options supply a converter for ReportRequest. In that
        // case the object metadata below is never built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<ReportRequest>(options, out JsonTypeInfo<ReportRequest> jsonTypeInfo))
        {
            // ObjectCreator is null, so every instance is made by the parameterized creator. In
            // it, args[0] through args[12] map to Product through At. Strings may arrive as null
            // despite the suppression marks. At is cast to a non-nullable DateTimeOffset, so that
            // slot must hold a boxed date value.
            var objectInfo = new JsonObjectInfoValues<ReportRequest>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new ReportRequest { Product = (string)args[0]!, InstallId = (string)args[1]!, MachineId = (string)args[2]!, Role = (string)args[3]!, LicenseKey = (string)args[4]!, LegacyToken = (string)args[5]!, Event = (string)args[6]!, ReleaseId = (string)args[7]!, Version = (string)args[8]!, FromVersion = (string)args[9]!, Message = (string)args[10]!, Log = (string)args[11]!, At = (System.DateTimeOffset)args[12]! },
                PropertyMetadataInitializer = _ => ReportRequestPropInit(options),
                ConstructorParameterMetadataInitializer = ReportRequestCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(ReportRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = ReportRequestSerializeHandler
            };
            // This builds the object info from the values above. The property and parameter
            // initializers are passed as delegates, so ReportRequestPropInit runs when the
            // metadata is first needed, not here.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Null means no type-level override, so the options' own number handling applies to
            // this type's numeric members.
            jsonTypeInfo.NumberHandling = null;
        }
        // The stamp is set in both branches, including when a runtime converter supplied the info,
        // so that callers see every ReportRequest type info as coming from this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
