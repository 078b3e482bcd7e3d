/*
 * Describes to System.Text.Json how to write and read two JSON shapes: an AgentEvents object with
 * an "events" list and a "last" number, and an AgentEvent object with two numbers and eight
 * strings. Each type gets a property table that lists its JSON members, a constructor-parameter
 * table, and a handler that writes an instance straight to a Utf8JsonWriter. Create_AgentEvents
 * puts these pieces together into one JsonTypeInfo, and the public accessors cache that result per
 * context. Reading builds each object in a single step from an argument array, because its
 * properties are init-only and their setters cannot be used.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using QuavaRix.Update.WhatsApp;
#nullable disable
namespace QuavaRix.Update
{
    public sealed partial class UpdateJson : JsonSerializerContext
    {
        /// <summary>
        /// Public entry point that callers pass to JsonSerializer for AgentEvents. It returns
        /// metadata tied to this context's Options.
        /// </summary>
        public JsonTypeInfo<AgentEvents> AgentEvents
        {
            // Only the first get asks Options to resolve the type info. Later gets return the copy
            // cached in _AgentEvents. The cast assumes the resolver hands back the generic
            // AgentEvents form.
            get => _AgentEvents ??= (JsonTypeInfo<global::QuavaRix.Update.WhatsApp.AgentEvents>)Options.GetTypeInfo(typeof(global::QuavaRix.Update.WhatsApp.AgentEvents));
        }
        /// <summary>
        /// Builds AgentEvents metadata for the given options. If a runtime custom converter is
        /// registered, that converter is used; otherwise the object is described member by member
        /// through the tables below.
        /// </summary>
        private JsonTypeInfo<AgentEvents> Create_AgentEvents(JsonSerializerOptions options)
        {
            // When the options already hold a converter for AgentEvents, the whole object
            // description below is skipped. Only the resolver link is then set on the info that
            // came back.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuavaRix.Update.WhatsApp.AgentEvents>(options, out JsonTypeInfo<global::QuavaRix.Update.WhatsApp.AgentEvents> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no empty object to fill in. Reading first
                // gathers the values into args by parameter Position and then creates the object
                // once. For example, {"events":[...],"last":42} gives args[0] = the list and
                // args[1] = 42, which produces new AgentEvents { Events = list, Last = 42 }.
                JsonObjectInfoValues<global::QuavaRix.Update.WhatsApp.AgentEvents> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::QuavaRix.Update.WhatsApp.AgentEvents() { Events = ((global::System.Collections.Generic.List<global::QuavaRix.Update.WhatsApp.AgentEvent>)args[0]), Last = ((long)args[1]) }
,
                    PropertyMetadataInitializer = _ => AgentEventsPropInit(options),
                    ConstructorParameterMetadataInitializer = AgentEventsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvents).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AgentEventsSerializeHandler
                };
                // The property and parameter initializers are stored as delegates. They run when
                // the info is first used, not at this point.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuavaRix.Update.WhatsApp.AgentEvents>(options, objectInfo);
                // A null value here means no per-type number handling is set, so "last" follows
                // whatever number handling the options define.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both paths, so the info returned by the converter path also reports this
            // context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the two serialized members of AgentEvents. The PropertyName values must match
        /// the constructor parameter Names, or reading cannot route a JSON value to its argument
        /// slot.
        /// </summary>
        private static JsonPropertyInfo[] AgentEventsPropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of members described below. A member added without
            // growing the array would go past its end.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
            // The setter throws because Events is init-only. Its value reaches the object through
            // the creator's argument array, not through this setter.
            JsonPropertyInfoValues<global::System.Collections.Generic.List<global::QuavaRix.Update.WhatsApp.AgentEvent>> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvents),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvents)obj).Events,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Events",
                JsonPropertyName = "events",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvents).GetProperty("Events", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::QuavaRix.Update.WhatsApp.AgentEvent>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // The C# name "Events" appears in JSON as "events". Matching when reading follows the
            // options' case rules.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Events is marked non-nullable both for reading and for writing. The option that
            // enforces nullable annotations can use these flags to reject a null list.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Last is a long value type, so it needs no nullability flags. It uses the same
            // throwing init-only setter as Events.
            JsonPropertyInfoValues<long> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvents),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvents)obj).Last,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Last",
                JsonPropertyName = "last",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvents).GetProperty("Last", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Both slots are now filled; the order of the slots is the order of the members in
            // this table.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            return properties;
        }
        /// <summary>
        /// Fast writer used when the options allow direct writing. It emits JSON itself and does
        /// not go through the property table.
        /// </summary>
        private void AgentEventsSerializeHandler(Utf8JsonWriter writer, global::QuavaRix.Update.WhatsApp.AgentEvents value)
        {
            // A null AgentEvents is written as the JSON literal null, not as an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // The member order is fixed: "events" and then "last", for example
            // {"events":...,"last":42}.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_events);
            // The list is passed on to the list handler unchanged; this method adds no check for a
            // null list.
            ListAgentEventSerializeHandler(writer, value.Events);
            // Written as a JSON integer from the long. It uses the shared encoded name
            // PropName_last, so the name is not encoded again on each write.
            writer.WriteNumber(PropName_last, value.Last);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines argument slot 0 as Events and slot 1 as Last, matching the indexes the creator
        /// lambda reads from args.
        /// </summary>
        private static JsonParameterInfoValues[] AgentEventsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // IsMemberInitializer true means the value is assigned through the object
                // initializer in the creator lambda, not passed to a real constructor. The JSON
                // value for "events" is matched to this entry by name.
                Name = "Events",
                ParameterType = typeof(global::System.Collections.Generic.List<global::QuavaRix.Update.WhatsApp.AgentEvent>),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Last",
                ParameterType = typeof(long),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
        /// <summary>
        /// Public accessor for AgentMessage metadata. Like AgentEvents, it resolves through Options
        /// once and then returns the cached _AgentMessage.
        /// </summary>
        public JsonTypeInfo<AgentMessage> AgentMessage
        {
            get => _AgentMessage ??= (JsonTypeInfo<global::QuavaRix.Update.WhatsApp.AgentMessage>)Options.GetTypeInfo(typeof(global::QuavaRix.Update.WhatsApp.AgentMessage));
        }
        /// <summary>
        /// Describes the ten serialized members of AgentEvent, in the order seq, at, type, id,
        /// status, from, name, text, me, reason. Every member is init-only, so each setter throws
        /// and reading goes through argument slots instead.
        /// </summary>
        private static JsonPropertyInfo[] AgentEventPropInit(JsonSerializerOptions options)
        {
            // The array size of ten must match the info0 to info9 blocks below, one slot for each
            // member.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[10];
            // Seq is a long exposed as "seq". Its setter throws like all the others because the
            // value is bound through argument slot 0.
            JsonPropertyInfoValues<long> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvent),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvent)obj).Seq,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Seq",
                JsonPropertyName = "seq",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvent).GetProperty("Seq", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Seq is a value type, so no nullability flags follow it, and the same holds for At.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            JsonPropertyInfoValues<long> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvent),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvent)obj).At,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "At",
                JsonPropertyName = "at",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvent).GetProperty("At", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Type is the first string member and appears as "type".
            JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvent),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvent)obj).Type,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = "type",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvent).GetProperty("Type", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // Among the string members, only Type is marked non-nullable for both reading and
            // writing. Id through Reason keep the default nullability.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // Id and the string members that follow it are registered without explicit nullability
            // flags, so the options' defaults apply to them.
            JsonPropertyInfoValues<string> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvent),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvent)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = "id",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvent).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            JsonPropertyInfoValues<string> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvent),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvent)obj).Status,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = "status",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvent).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            JsonPropertyInfoValues<string> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvent),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvent)obj).From,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "From",
                JsonPropertyName = "from",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvent).GetProperty("From", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            JsonPropertyInfoValues<string> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvent),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvent)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvent).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            JsonPropertyInfoValues<string> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvent),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvent)obj).Text,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = "text",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvent).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            JsonPropertyInfoValues<string> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvent),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvent)obj).Me,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Me",
                JsonPropertyName = "me",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvent).GetProperty("Me", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            JsonPropertyInfoValues<string> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuavaRix.Update.WhatsApp.AgentEvent),
                Converter = null,
                Getter = static (obj) => ((global::QuavaRix.Update.WhatsApp.AgentEvent)obj).Reason,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reason",
                JsonPropertyName = "reason",
                AttributeProviderFactory = static () => typeof(global::QuavaRix.Update.WhatsApp.AgentEvent).GetProperty("Reason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            // The last slot holds Reason, which completes the table whose index order matches the
            // write order in AgentEventSerializeHandler.
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
            return properties;
        }
        /// <summary>
        /// Direct writer for one AgentEvent. It writes all ten members every time, and none is
        /// skipped for holding a default or null value.
        /// </summary>
        private void AgentEventSerializeHandler(Utf8JsonWriter writer, global::QuavaRix.Update.WhatsApp.AgentEvent value)
        {
            // A null event is written as the JSON literal null. This is how a null entry inside
            // the events list would come out.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The two numbers come first as JSON integers. For example, Seq = 7 and At = 1000 give
            // "seq":7,"at":1000.
            writer.WriteNumber(PropName_seq, value.Seq);
            writer.WriteNumber(PropName_at, value.At);
            // WriteString writes a null string as the JSON literal null, so a missing Id, for
            // instance, becomes "id":null and the key is kept.
            writer.WriteString(PropName_type, value.Type);
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_status, value.Status);
            writer.WriteString(PropName_from, value.From);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_text, value.Text);
            writer.WriteString(PropName_me, value.Me);
            // Reason is the last member written before the object is closed, so the output has
            // exactly ten keys.
            writer.WriteString(PropName_reason, value.Reason);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Gives AgentEvent ten argument slots, with positions 0 to 9 in the same order as the
        /// property table. Seq and At are typed long, and the rest are strings.
        /// </summary>
        private static JsonParameterInfoValues[] AgentEventCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Seq, At and Type are flagged non-nullable, while Id, Status, From, Name, Text,
                // Me and Reason have IsNullable true, so a JSON null is accepted for those seven.
                // Each entry is a member initializer matched to its JSON value by name.
                Name = "Seq",
                ParameterType = typeof(long),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "At",
                ParameterType = typeof(long),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Type",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Status",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "From",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Text",
                ParameterType = typeof(string),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Me",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new()
            {
                Name = "Reason",
                ParameterType = typeof(string),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true
            }
        };
    }
}
