/*
 * Supplies System.Text.Json metadata for the WhatsApp queue records (the hand-over item, the
 * sending policy and the queue file). The cached public properties ask Options.GetTypeInfo for a
 * type and keep the result in a backing field. The Create_ methods build that metadata from three
 * parts: a property list with getters, a constructor-parameter list, and a creator delegate that
 * fills init-only properties from a positional args array. Reads go through the creator, whose
 * args indexes must match the Position values in the matching CtorParamInit list. Writes go
 * through a SerializeHandler that emits each property in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;
using QuavaRix.Update.WhatsApp;
namespace QuavaRix.Update
{
    public sealed partial class UpdateJson : JsonSerializerContext
    {
        /// <summary>
        /// Metadata for type <see cref="global::QuavaRix.Update.WhatsApp.WhatsAppPolicy"/>.
        /// </summary>
        public JsonTypeInfo<global::QuavaRix.Update.WhatsApp.WhatsAppPolicy> WhatsAppPolicy => _WhatsAppPolicy ??= (JsonTypeInfo<global::QuavaRix.Update.WhatsApp.WhatsAppPolicy>)Options.GetTypeInfo(typeof(global::QuavaRix.Update.WhatsApp.WhatsAppPolicy));

        /// <summary>
        /// Metadata for type <see cref="global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile"/>.
        /// </summary>
        public JsonTypeInfo<global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile> WhatsAppQueueFile => _WhatsAppQueueFile ??= (JsonTypeInfo<global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile>)Options.GetTypeInfo(typeof(global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile));

        /// <summary>
        /// Builds read metadata for the six WhatsAppHandOver properties. Getters are used when
        /// writing through the metadata path. Setters exist only to throw: every property is
        /// init-only, so values are supplied through constructor arguments at construction time,
        /// never assigned afterwards.
        /// </summary>
        private static JsonPropertyInfo[] WhatsAppHandOverPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of property entries filled below. An unfilled
            // slot would stay null in the returned metadata.
            var properties = new JsonPropertyInfo[6];
            // PropertyName is the C# member name and JsonPropertyName is the key in the document,
            // so reads and writes use "id" rather than "Id".
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver),
                Converter = null,
                Getter = static obj => ((global::QuavaRix.Update.WhatsApp.WhatsAppHandOver)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = "id",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            });
            // Marks Id as non-nullable on both get and set. When the options respect nullable
            // annotations, a JSON null for "id" is rejected instead of being stored.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver),
                Converter = null,
                Getter = static obj => ((global::QuavaRix.Update.WhatsApp.WhatsAppHandOver)obj).To,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "To",
                JsonPropertyName = "to",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver).GetProperty("To", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            });
            // To gets the same non-nullable marking as Id, so a null "to" can be rejected under
            // nullable-annotation checking.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // Text has no IsGetNullable or IsSetNullable lines, so it keeps the default nullable
            // marking. This agrees with IsNullable = true for Text in
            // WhatsAppHandOverCtorParamInit.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver),
                Converter = null,
                Getter = static obj => ((global::QuavaRix.Update.WhatsApp.WhatsAppHandOver)obj).Text,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = "text",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver).GetProperty("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            });
            // Kind is the third non-nullable string, marked like Id and To just below.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver),
                Converter = null,
                Getter = static obj => ((global::QuavaRix.Update.WhatsApp.WhatsAppHandOver)obj).Kind,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = "kind",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver).GetProperty("Kind", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            });
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            // Attachment, like Text and FileName, is left nullable here and in the
            // constructor-parameter list.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver),
                Converter = null,
                Getter = static obj => ((global::QuavaRix.Update.WhatsApp.WhatsAppHandOver)obj).Attachment,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Attachment",
                JsonPropertyName = "attachment",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver).GetProperty("Attachment", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            });
            // The only snake_case key among the six: FileName is read and written as "file_name",
            // so a document using "fileName" would not bind to it.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver),
                Converter = null,
                Getter = static obj => ((global::QuavaRix.Update.WhatsApp.WhatsAppHandOver)obj).FileName,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FileName",
                JsonPropertyName = "file_name",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppHandOver).GetProperty("FileName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            });
            // The returned order defines the metadata indexes. It does not need to match the
            // Position order, because constructor parameters are matched to properties by name.
            return properties;
        }

        /// <summary>
        /// Writes a WhatsAppHandOver straight to the writer without walking the property metadata.
        /// Every property is written, including null ones.
        /// </summary>
        private void WhatsAppHandOverSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::QuavaRix.Update.WhatsApp.WhatsAppHandOver value)
        {
            // A null hand-over becomes the JSON literal null instead of an object, so a null list
            // element round-trips as null.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Keys come out in a fixed order: id, to, text, kind, attachment, file_name.
            // Reordering these lines changes the output text but not what a reader binds.
            writer.WriteStartObject();
            // WriteString writes JSON null when the string is null. An Id that is null at write
            // time still produces "id":null, even though reading it back may be rejected.
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_to, value.To);
            writer.WriteString(PropName_text, value.Text);
            writer.WriteString(PropName_kind, value.Kind);
            writer.WriteString(PropName_attachment, value.Attachment);
            // The PropName_file_name key must stay consistent with JsonPropertyName "file_name"
            // above. Otherwise output written here would not be read back into FileName.
            writer.WriteString(PropName_file_name, value.FileName);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes the six values the creator receives. Position gives the args index and Name
        /// ties each value to the property of the same C# name. IsMemberInitializer marks them as
        /// init-only properties set in an object initializer rather than real constructor
        /// parameters.
        /// </summary>
        private static JsonParameterInfoValues[]? WhatsAppHandOverCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // For example, the value read from "to" is matched to property To, whose parameter
                // entry has Position 1, so it lands in args[1].
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "To",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Text",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Attachment",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FileName",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            }
        };
        /// <summary>
        /// Produces the metadata for WhatsAppPolicy. When the options carry a converter for the
        /// type, that converter's metadata is used instead of the object description built here.
        /// </summary>
        private JsonTypeInfo<global::QuavaRix.Update.WhatsApp.WhatsAppPolicy> Create_WhatsAppPolicy(JsonSerializerOptions options)
        {
            // If a runtime converter matches, jsonTypeInfo is already filled and the whole object
            // description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuavaRix.Update.WhatsApp.WhatsAppPolicy>(options, out JsonTypeInfo<global::QuavaRix.Update.WhatsApp.WhatsAppPolicy> jsonTypeInfo))
            {
                // ObjectCreator is null, so no parameterless creation path is offered. Reads must
                // collect all values first and then build the object in one step through
                // ObjectWithParameterizedConstructorCreator.
                JsonObjectInfoValues<global::QuavaRix.Update.WhatsApp.WhatsAppPolicy> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::QuavaRix.Update.WhatsApp.WhatsAppPolicy()
                    {
                        // args holds boxed values, so each cast unboxes an Int32. The index must
                        // match Position in WhatsAppPolicyCtorParamInit: args[1] is the value for
                        // Position 1, DailyLimit. A mismatch would assign values to the wrong
                        // property or fail the cast.
                        PauseSeconds = (global::System.Int32)args[0],
                        DailyLimit = (global::System.Int32)args[1],
                        QuietFrom = (global::System.Int32)args[2],
                        QuietUntil = (global::System.Int32)args[3]
                    },
                    PropertyMetadataInitializer = _ => WhatsAppPolicyPropInit(options),
                    ConstructorParameterMetadataInitializer = WhatsAppPolicyCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppPolicy).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<Type>(), null),
                    SerializeHandler = WhatsAppPolicySerializeHandler
                };

                // Combines the creator, property and parameter initializers and the serialize
                // handler into one JsonTypeInfo for the given options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuavaRix.Update.WhatsApp.WhatsAppPolicy>(options, objectInfo);
                // Leaves type-level number handling unset, so number parsing for the four integers
                // follows the options' own setting.
                jsonTypeInfo.NumberHandling = default;
            }

            // Runs on both branches, so metadata coming from a runtime converter is also tagged as
            // produced by this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the four integer properties of WhatsAppPolicy. As with the hand-over, setters
        /// throw because values arrive only through the creator's args.
        /// </summary>
        private static JsonPropertyInfo[] WhatsAppPolicyPropInit(JsonSerializerOptions options)
        {
            // Four slots, one for each of PauseSeconds, DailyLimit, QuietFrom and QuietUntil. The
            // count must match the entries filled below.
            var properties = new JsonPropertyInfo[4];
            // PauseSeconds maps to "pause_seconds". Being an Int32 value type, it needs no
            // nullability marking.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.WhatsAppPolicy),
                Converter = null,
                Getter = static obj => ((global::QuavaRix.Update.WhatsApp.WhatsAppPolicy)obj).PauseSeconds,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PauseSeconds",
                JsonPropertyName = "pause_seconds",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppPolicy).GetProperty("PauseSeconds", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<Type>(), null),
            });
            // DailyLimit maps to "daily_limit". A JSON value outside Int32 range fails to read
            // instead of wrapping around.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.WhatsAppPolicy),
                Converter = null,
                Getter = static obj => ((global::QuavaRix.Update.WhatsApp.WhatsAppPolicy)obj).DailyLimit,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DailyLimit",
                JsonPropertyName = "daily_limit",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppPolicy).GetProperty("DailyLimit", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<Type>(), null),
            });
            // QuietFrom maps to "quiet_from" and is read as a plain Int32. This metadata imposes
            // no range check on it.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.WhatsAppPolicy),
                Converter = null,
                Getter = static obj => ((global::QuavaRix.Update.WhatsApp.WhatsAppPolicy)obj).QuietFrom,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QuietFrom",
                JsonPropertyName = "quiet_from",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppPolicy).GetProperty("QuietFrom", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<Type>(), null),
            });
            // QuietUntil maps to "quiet_until". Nothing here relates it to QuietFrom; any pair of
            // Int32 values is accepted.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.WhatsAppPolicy),
                Converter = null,
                Getter = static obj => ((global::QuavaRix.Update.WhatsApp.WhatsAppPolicy)obj).QuietUntil,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QuietUntil",
                JsonPropertyName = "quiet_until",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppPolicy).GetProperty("QuietUntil", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int32), global::System.Array.Empty<Type>(), null),
            });
            // The array is returned fresh on each call. PropertyMetadataInitializer invokes this
            // with the options captured by Create_WhatsAppPolicy.
            return properties;
        }

        /// <summary>
        /// Writes a WhatsAppPolicy directly as four numeric members. For example, values 30, 200, 0
        /// and 0 give {"pause_seconds":30,"daily_limit":200,"quiet_from":0,"quiet_until":0}.
        /// </summary>
        private void WhatsAppPolicySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::QuavaRix.Update.WhatsApp.WhatsAppPolicy value)
        {
            // A null policy, such as a null Policy inside a queue file, is written as null rather
            // than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteNumber emits bare JSON numbers, never quoted strings, because this handler does
            // not consult the number-handling options.
            writer.WriteNumber(PropName_pause_seconds, value.PauseSeconds);
            writer.WriteNumber(PropName_daily_limit, value.DailyLimit);
            writer.WriteNumber(PropName_quiet_from, value.QuietFrom);
            writer.WriteNumber(PropName_quiet_until, value.QuietUntil);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Lists the four policy values for the creator. None is nullable, since all are Int32, and
        /// each is an init-only member set in the object initializer.
        /// </summary>
        private static JsonParameterInfoValues[]? WhatsAppPolicyCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Position 0 pairs with args[0] in the creator, which is assigned to PauseSeconds.
                Name = "PauseSeconds",
                ParameterType = typeof(global::System.Int32),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "DailyLimit",
                ParameterType = typeof(global::System.Int32),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "QuietFrom",
                ParameterType = typeof(global::System.Int32),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "QuietUntil",
                ParameterType = typeof(global::System.Int32),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };
        /// <summary>
        /// Produces the metadata for the whole queue file: two lists, two Int64 counters, an
        /// optional timestamp and a nested WhatsAppPolicy. The policy is read through its own
        /// metadata.
        /// </summary>
        private JsonTypeInfo<global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile> Create_WhatsAppQueueFile(JsonSerializerOptions options)
        {
            // As with the policy, a converter registered in the options takes precedence, and the
            // description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile>(options, out JsonTypeInfo<global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile> jsonTypeInfo))
            {
                // Again no parameterless creator is given. The file object is built only after all
                // six values have been read into args.
                JsonObjectInfoValues<global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile()
                    {
                        // The list casts take whatever List instances were read. The Int64 casts
                        // unbox LastSeq and AgentEvents. LastSend is cast to DateTimeOffset?, so a
                        // missing or null timestamp stays null. Policy receives the object built
                        // by Create_WhatsAppPolicy's creator.
                        Items = (global::System.Collections.Generic.List<global::QuavaRix.Update.WhatsApp.WhatsAppQueueItem>)args[0],
                        Results = (global::System.Collections.Generic.List<global::QuavaRix.Update.WhatsApp.WhatsAppResult>)args[1],
                        LastSeq = (global::System.Int64)args[2],
                        AgentEvents = (global::System.Int64)args[3],
                        LastSend = (global::System.DateTimeOffset?)args[4],
                        Policy = (global::QuavaRix.Update.WhatsApp.WhatsAppPolicy)args[5]
                    },
                    PropertyMetadataInitializer = _ => WhatsAppQueueFilePropInit(options),
                    ConstructorParameterMetadataInitializer = WhatsAppQueueFileCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<Type>(), null),
                    SerializeHandler = WhatsAppQueueFileSerializeHandler
                };

                // SerializeHandler points to WhatsAppQueueFileSerializeHandler, and the property
                // and parameter initializers run when the metadata is first configured.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuavaRix.Update.WhatsApp.WhatsAppQueueFile>(options, objectInfo);
                // Number handling stays unset at type level here too, so the Int64 counters follow
                // the options' setting.
                jsonTypeInfo.NumberHandling = default;
            }

            // Tags the queue-file metadata with this context, whichever branch produced it, before
            // it is returned and cached by the WhatsAppQueueFile property.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
