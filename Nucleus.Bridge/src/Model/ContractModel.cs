using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nucleus.Bridge.Model
{
	/// <summary>
	///     The C# bridge contract compiled into a model, with a helpful exception instead of a silent
	///     wrong-shape bug.
	/// </summary>
	public sealed class ContractModel
	{
		/// <summary>
		/// Built at most once, on first read of Default. With a value factory, Lazy caches an
		/// exception too, so an invalid contract makes every read of Default rethrow the same
		/// ContractModelException.
		/// </summary>
		private static readonly Lazy<ContractModel> NucleusContract =
			new Lazy<ContractModel>(() => Build(typeof(ContractModel).Assembly));

		internal ContractModel(IReadOnlyList<ServiceModel> services,
			IReadOnlyList<TypeModel> types, IReadOnlyList<EventModel> events)
		{
			Services = services;
			Types = types;
			Events = events;
			// Services, Types and Events must be assigned before this line, because ToJson reads
			// them. The hash uses ToJson without docs, so documentation applied after construction
			// never changes it.
			Hash = ComputeHash(ToJson());
		}

		/// <summary>The contract the application was built with.</summary>
		public static ContractModel Default => NucleusContract.Value;

		/// <summary>The services, in declaration order.</summary>
		public IReadOnlyList<ServiceModel> Services { get; }

		/// <summary>Every type reachable from the contract, in declaration order.</summary>
		public IReadOnlyList<TypeModel> Types { get; }

		/// <summary>The push events, in declaration order.</summary>
		public IReadOnlyList<EventModel> Events { get; }

		/// <summary>Every method of every service, in service-then-declaration order.</summary>
		public IEnumerable<MethodModel> Methods => Services.SelectMany(s => s.Methods);

		/// <summary>
		///     A hash of the contract: equal on both sides exactly when the sides agree on every name and
		///     every shape, in bytes (documentation excluded).
		/// </summary>
		public string Hash { get; }

		/// <summary>Reflects a model out of an assembly; C# has no registry of attributed classes, so the assembly tells us what is there.</summary>
		public static ContractModel Build(Assembly assembly, XmlDocs docs = null) =>
			Build(assembly.GetExportedTypes(), docs);

		/// <summary>Builds a model, throwing <see cref="ContractModelException"/> when the contract breaks a rule.</summary>
		public static ContractModel Build(IEnumerable<Type> types, XmlDocs docs = null)
		{
			return new ContractModelBuilder().Build(types, docs);
		}

		/// <summary>The contract as canonical JSON.</summary>
		/// <param name="includeDocs">Whether to include the documentation; the hash leaves it out.</param>
		public string ToJson(bool includeDocs = false)
		{
			// An excluded doc becomes null, and Json drops null values, so the "doc" key is left
			// out entirely rather than written as null.
			string Doc(string doc) => includeDocs ? doc : null;

			var j = Json(
				("services", new JArray(Services.Select(s => Json(
					("name", s.Name),
					("doc", Doc(s.Doc)),
					("methods", new JArray(s.Methods.Select(m => Json(
						("name", m.Name),
						("doc", Doc(m.Doc)),
						("params", m.Params?.ToString()),
						("result", m.Result?.ToString()))))))))),
				("types", new JArray(Types.Select(t =>
				{
					switch (t)
					{
						case ObjectTypeModel obj:
							return Json(
								("name", t.Name),
								("doc", Doc(t.Doc)),
								("properties", new JArray(obj.Properties.Select(p => Json(
									("name", p.Name),
									("doc", Doc(p.Doc)),
									("type", p.Type.ToString()))))));
						case EnumTypeModel e:
							return Json(
								("name", t.Name),
								("doc", Doc(t.Doc)),
								("values", new JArray(e.Members.Select(m => Json(
									("value", m.Value),
									("doc", Doc(m.Doc)))))));
						default:
							// Only object and enum types are serialized. A new TypeModel kind
							// needs its own case here, and adding one changes the hash.
							throw new InvalidOperationException(t.GetType().Name);
					}
				}))),
				("events", new JArray(Events.Select(e => Json(
					("name", e.Name),
					("doc", Doc(e.Doc)),
					("payload", e.PayloadName),
					("invalidates", new JArray(e.Invalidates)))))));

			// No whitespace, so the hashed text depends only on content. Switching to indented
			// output would change every hash.
			return j.ToString(Formatting.None);
		}

		private static string ComputeHash(string canonicalJson)
		{
			using (var sha = SHA256.Create())
			{
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonicalJson));
				// Keeps the first 8 of the 32 SHA-256 bytes as lowercase hex, giving 16
				// characters. For example, bytes 0x3a 0x05 become "3a05".
				return string.Concat(hash.Take(8).Select(b => b.ToString("x2")));
			}
		}

		/// <summary>Builds a JObject, dropping the entries without a value.</summary>
		internal static JObject Json(params (string Key, object Value)[] properties)
		{
			var j = new JObject();
			foreach (var (key, value) in properties)
			{
				if (value != null)
				{
					// Tokens are added as they are, and other values are converted. Because only
					// null is dropped, false and 0 are kept. JObject.Add throws on a repeated key.
					j.Add(key, value as JToken ?? JToken.FromObject(value));
				}
			}

			return j;
		}
	}

	/// <summary>Turns the reflected contract into a <see cref="ContractModel"/>, or into everything that is wrong with it.</summary>
	internal sealed class ContractModelBuilder
	{
		/// <summary>
		/// Starts with a lowercase letter, then letters and digits only. "library" passes;
		/// "Library" and "my-lib" fail.
		/// </summary>
		private static readonly Regex ServiceName = new Regex("^[a-z][A-Za-z0-9]*$");
		/// <summary>
		/// Two or more dot-separated camelCase segments. "library.changed" and "a.b.c" pass;
		/// "library" and "library." fail.
		/// </summary>
		private static readonly Regex EventName = new Regex("^[a-z][A-Za-z0-9]*(\\.[a-z][A-Za-z0-9]*)+$");

		/// <summary>
		/// Shared with TypeMapper so every problem is collected and reported in one exception, not
		/// just the first.
		/// </summary>
		private readonly List<string> _errors = new List<string>();
		private readonly TypeMapper _types;

		/// <summary>Creates a builder.</summary>
		public ContractModelBuilder() => _types = new TypeMapper(_errors);

		/// <summary>Builds the model from the attributed classes in <paramref name="candidates"/>.</summary>
		public ContractModel Build(IEnumerable<Type> candidates, XmlDocs docs)
		{
			// The same type listed twice would otherwise build twice and raise a false "Two
			// services are named" error.
			var all = candidates.Distinct().ToList();

			// Attributes are not inherited (false). Sorting ordinally by name keeps the JSON and
			// hash independent of reflection order.
			var services = all
				.Select(t => new {Type = t, Attribute = t.GetCustomAttribute<BridgeServiceAttribute>(false)})
				.Where(s => s.Attribute != null)
				.Select(s => BuildService(s.Type, s.Attribute.Name))
				.OrderBy(s => s.Name, StringComparer.Ordinal)
				.ToList();

			var events = all
				.Select(t => new {Type = t, Attribute = t.GetCustomAttribute<BridgeEventAttribute>(false)})
				.Where(e => e.Attribute != null)
				.Select(e => BuildEvent(e.Type, e.Attribute))
				.OrderBy(e => e.Name, StringComparer.Ordinal)
				.ToList();

			// Error DTOs are mapped here so they appear in Types even when no method or event
			// references them. Sorting by FullName keeps the mapping order stable.
			foreach (Type error in all
				.Where(t => t.GetCustomAttribute<BridgeErrorDataAttribute>(false) != null)
				.OrderBy(t => t.FullName, StringComparer.Ordinal))
			{
				if (!TypeMapper.IsObjectType(error) || error.IsGenericTypeDefinition)
				{
					_errors.Add($"{error.Name}: [BridgeErrorData] goes on DTO classes.");
				}
				else
				{
					_types.Map(NullabilityNode.NotNull(error), error.Name);
				}
			}

			// Duplicates stay in the lists; uniqueness is only reported, and the throw below stops
			// the build.
			RequireUnique("service", services.Select(s => s.Name));
			RequireUnique("event", events.Select(e => e.Name));
			// Needs the built services, because invalidations are compared against full
			// "service.method" wire names.
			CheckInvalidations(events, services);

			// Must come after every Map call. BuildTypes can add errors of its own, so the error
			// check follows it.
			IReadOnlyList<TypeModel> types = _types.BuildTypes();

			if (_errors.Count > 0)
			{
				throw new ContractModelException(_errors);
			}

			// Docs are applied after the constructor has computed the hash, which keeps
			// documentation out of it.
			var model = new ContractModel(services, types, events);
			docs?.Apply(model);
			return model;
		}

		private ServiceModel BuildService(Type type, string name)
		{
			// Errors do not stop the build; the service is still modeled so its methods are
			// checked too.
			if (!type.IsInterface || type.IsGenericType)
			{
				_errors.Add($"{type.Name}: [BridgeService] goes on non-generic interfaces.");
			}

			// Reflection on an interface does not return methods of the interfaces it inherits, so
			// inherited methods would silently be missing from the contract.
			if (type.GetInterfaces().Length != 0)
			{
				_errors.Add($"{type.Name}: service interfaces cannot inherit other interfaces; declare every method on the service.");
			}

			if (type.GetProperties().Length != 0 || type.GetEvents().Length != 0)
			{
				_errors.Add($"{type.Name}: services contain methods only (no properties or events).");
			}

			if (!ServiceName.IsMatch(name))
			{
				_errors.Add($"{type.Name}: service name '{name}' must be camelCase letters and digits, for example 'library'.");
			}

			// IsSpecialName filters out property and event accessors.
			List<MethodInfo> methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.Where(m => !m.IsSpecialName)
				.ToList();

			// Overloads would share one wire name.
			foreach (var overload in methods.GroupBy(m => m.Name).Where(g => g.Count() > 1))
			{
				_errors.Add($"{type.Name}.{overload.Key}: overloads are not allowed; give each method its own name.");
			}

			List<MethodModel> built = methods
				.Select(m => BuildMethod(name, type, m))
				.OrderBy(m => m.Name, StringComparer.Ordinal)
				.ToList();

			return new ServiceModel(name, type, built);
		}

		private MethodModel BuildMethod(string serviceName, Type service, MethodInfo method)
		{
			string location = $"{service.Name}.{method.Name}";

			if (method.IsGenericMethodDefinition)
			{
				_errors.Add($"{location}: generic methods are not allowed.");
			}

			ParameterInfo[] parameters = method.GetParameters();
			// Only a final CancellationToken is treated this way. One in any other position counts
			// as a value parameter and fails the DTO rules.
			bool acceptsCancellation = parameters.Length > 0 && parameters.Last().ParameterType == typeof(CancellationToken);
			ParameterInfo[] values = acceptsCancellation ? parameters.Take(parameters.Length - 1).ToArray() : parameters;

			Type paramsType = null;
			TypeRef paramsRef = null;
			if (values.Length > 1)
			{
				_errors.Add($"{location}: a method takes at most one parameter, a request DTO (optionally followed by a CancellationToken).");
			}
			else if (values.Length == 1)
			{
				ParameterInfo parameter = values[0];
				paramsType = parameter.ParameterType;
				string where = location + $" (parameter '{parameter.Name}')";
				// IsByRef catches ref, out and in parameters.
				if (parameter.ParameterType.IsByRef || !TypeMapper.IsObjectType(parameter.ParameterType))
				{
					_errors.Add($"{where}: the parameter must be a request DTO class, for example {method.Name}Request.");
				}
				else
				{
					paramsRef = _types.Map(Nullability.Of(parameter), where);
					if (paramsRef.Nullable)
					{
						_errors.Add($"{where}: the request cannot be nullable; the UI always sends it.");
					}
				}
			}

			TypeRef resultRef = MapResult(method, location);

			// Uses the same naming as JSON properties, so method names follow the property casing.
			string wireName = BridgeJson.Naming.GetPropertyName(method.Name, false);

			return new MethodModel(serviceName, wireName, method, paramsType, paramsRef, acceptsCancellation, resultRef);
		}

		private TypeRef MapResult(MethodInfo method, string location)
		{
			Type returned = method.ReturnType;
			// Both void and Task mean no result, which leaves "result" out of the JSON.
			if (returned == typeof(void) || returned == typeof(Task))
			{
				return null; // No result.
			}

			NullabilityNode node = Nullability.Of(method.ReturnParameter);
			string where = location + " (result)";

			if (returned.IsGenericType && returned.GetGenericTypeDefinition() == typeof(Task<>))
			{
				// For Task<T>, the first child node is T, so the result's nullability is T's, not
				// the Task's.
				return _types.Map(node.Children[0], where);
			}

			return _types.Map(node, where);
		}

		private EventModel BuildEvent(Type type, BridgeEventAttribute attribute)
		{
			if (!EventName.IsMatch(attribute.Name))
			{
				_errors.Add($"{type.Name}: event name '{attribute.Name}' must look like 'service.camelCaseName', for example 'library.changed'.");
			}

			if (!TypeMapper.IsObjectType(type))
			{
				_errors.Add($"{type.Name}: [BridgeEvent] goes on DTO classes.");
			}
			else
			{
				_types.Map(NullabilityNode.NotNull(type), type.Name);
			}

			// A missing Invalidates list becomes empty, never null.
			return new EventModel(attribute.Name, type, attribute.Invalidates ?? Array.Empty<string>());
		}

		private void CheckInvalidations(IEnumerable<EventModel> events, IEnumerable<ServiceModel> services)
		{
			// Names must match exactly and in full, for example "library.getBooks", not
			// "getBooks".
			var methods = new HashSet<string>(services.SelectMany(s => s.Methods).Select(m => m.WireName), StringComparer.Ordinal);
			foreach (EventModel e in events)
			{
				foreach (string name in e.Invalidates.Where(m => !methods.Contains(m)))
				{
					_errors.Add($"{e.PayloadName}: Invalidates names '{name}', which is not a method of the contract.");
				}
			}
		}

		private void RequireUnique(string kind, IEnumerable<string> names)
		{
			// The default comparer is ordinal and case-sensitive.
			foreach (var clash in names.GroupBy(n => n).Where(g => g.Count() > 1))
			{
				_errors.Add($"Two {kind}s are named '{clash.Key}'.");
			}
		}
	}

	/// <summary>
	///     What is wrong with the contract: the types, names, and places at fault, never a single
	///     "object reference not set".
	/// </summary>
	public sealed class ContractModelException : Exception
	{
		/// <summary>
		/// Each error goes on its own indented line after the heading.
		/// </summary>
		internal ContractModelException(IReadOnlyList<string> errors) : base("The bridge contract is invalid:" +
			string.Concat(errors.Select(e => Environment.NewLine + "  - " + e))) => Errors = errors;

		/// <summary>Every problem found, in a stable order.</summary>
		public IReadOnlyList<string> Errors { get; }
	}

	/// <summary>A method of a service; its wire name is the service name, a dot, and this one.</summary>
	public sealed class MethodModel
	{
		internal MethodModel(string serviceName, string name, MethodInfo method, Type paramsType,
			TypeRef @params, bool acceptsCancellation, TypeRef result)
		{
			ServiceName = serviceName;
			Name = name;
			Method = method;
			ParamsType = paramsType;
			Params = @params;
			AcceptsCancellation = acceptsCancellation;
			Result = result;
		}

		/// <summary>The service the method belongs to (its camelCase name).</summary>
		public string ServiceName { get; }

		/// <summary>The wire name part (camelCase).</summary>
		public string Name { get; }

		/// <summary>The name the two sides agree on: the service name, a dot, and this method's name.</summary>
		public string WireName => ServiceName + "." + Name;

		/// <summary>The method.</summary>
		public MethodInfo Method { get; }

		/// <summary>The request DTO type, or <c>null</c> for a parameterless method.</summary>
		public Type ParamsType { get; }

		/// <summary>The request DTO reference, or <c>null</c> for a parameterless method.</summary>
		public TypeRef Params { get; }

		/// <summary>Whether the method accepts a final <see cref="CancellationToken"/>.</summary>
		public bool AcceptsCancellation { get; }

		/// <summary>The result reference: null for no result or for Task, the inner type for Task&lt;T&gt;.</summary>
		public TypeRef Result { get; }

		/// <summary>The method's documentation (excluded from the contract hash).</summary>
		public string Doc { get; internal set; }
	}

	/// <summary>A push event.</summary>
	public sealed class EventModel
	{
		internal EventModel(string name, Type payloadType, IReadOnlyList<string> invalidates)
		{
			Name = name;
			PayloadType = payloadType;
			Invalidates = invalidates;
		}

		/// <summary>The event name.</summary>
		public string Name { get; }

		/// <summary>The payload DTO type.</summary>
		public Type PayloadType { get; }

		/// <summary>The payload type name (the C# class name).</summary>
		public string PayloadName => PayloadType.Name;

		/// <summary>The methods this event invalidates.</summary>
		public IReadOnlyList<string> Invalidates { get; }

		/// <summary>The event's documentation (excluded from the contract hash).</summary>
		public string Doc { get; internal set; }
	}

	/// <summary>A type with its nullability annotation and the nodes of its parts.</summary>
	internal sealed class NullabilityNode
	{
		/// <summary>Creates a node.</summary>
		public NullabilityNode(Type type, NullState state, IReadOnlyList<NullabilityNode> children)
		{
			Type = type;
			State = state;
			Children = children;
		}

		/// <summary>The run-time type.</summary>
		public Type Type { get; }

		/// <summary>The nullability annotation.</summary>
		public NullState State { get; }

		/// <summary>The nodes of the type's parts, such as its elements or type arguments.</summary>
		public IReadOnlyList<NullabilityNode> Children { get; }

		/// <summary>A non-null node with no children.</summary>
		public static NullabilityNode NotNull(Type type) =>
			new NullabilityNode(type, NullState.NotNull, Array.Empty<NullabilityNode>());
	}
}
