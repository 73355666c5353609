/*
 * Game callbacks run under Guard, which passes any exception to ErrorHandler, after unwrapping the
 * TargetInvocationException that reflection adds, so the frame goes on. Posts to the main-thread
 * context join the same queue as Defer, so await continuations run only when the frame calls
 * FlushDeferred; Send runs at once. Names are matched with underscores and case dropped, so
 * "global_position" and "GlobalPosition" find the same member. Values pass through ConvertTo,
 * which gives the type's default or null when no conversion applies. Emit invokes each handler of
 * an event's backing delegate in turn. Connect wraps an object[] callback in a delegate that is
 * compiled once per event type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Godot;

// Stand-in engine internals: the deferred-call queue, error reporting, the main-thread
// synchronization context and the reflection used for calls, properties and signals by name.
internal static class Runtime
{
    /// <summary>Called with every exception a game callback throws (the engine prints it and goes on).</summary>
    internal static Action<Exception> ErrorHandler = e => Console.Error.WriteLine("ERROR: " + e);

    internal static void Report(Exception e) => ErrorHandler?.Invoke(e is TargetInvocationException { InnerException: { } inner } ? inner : e);

    internal static void PrintError(string message) => Console.Error.WriteLine("ERROR: " + message);

    /// <summary>Runs an engine callback into game code; an exception is reported, as the engine does.</summary>
    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e) { Report(e); }
    }

    // ---- deferred calls (Godot's MessageQueue): any thread may queue, the frame runs them ----

    private static readonly ConcurrentQueue<Action> Deferred = new();

    internal static void Defer(Action action) => Deferred.Enqueue(action);

    internal static void FlushDeferred()
    {
        while (Deferred.TryDequeue(out var action)) Guard(action);
    }

    // ---- the main-thread synchronization context: continuations of awaits run in the frame ----

    private sealed class MainThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Defer(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => d(state);
        public override SynchronizationContext CreateCopy() => this;
    }

    private static readonly SynchronizationContext Context = new MainThreadContext();

    /// <summary>Makes the engine's synchronization context current while the engine runs game code.</summary>
    internal static void OnMainThread(Action action)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(Context);
        try { action(); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    // ---- names ----

    private static readonly Dictionary<string, string> EngineNames = new()
    {
        ["GodotObject"] = "Object", ["GpuParticles3D"] = "GPUParticles3D", ["CpuParticles3D"] = "CPUParticles3D",
        ["PacketPeerUdp"] = "PacketPeerUDP", ["AudioStreamWav"] = "AudioStreamWAV",
    };

    private static readonly Assembly EngineAssembly = typeof(GodotObject).Assembly;

    /// <summary>The engine class name of a type: its nearest stand-in base, by Godot's name.</summary>
    internal static string ClassName(Type type)
    {
        while (type != null && type.Assembly != EngineAssembly) type = type.BaseType;
        return type == null ? "Object" : EngineNames.GetValueOrDefault(type.Name, type.Name);
    }

    /// <summary>The engine class names of the type and its bases, nearest first.</summary>
    internal static string[] ClassNames(Type type)
    {
        var names = new List<string>();
        for (; type != null && type != typeof(object); type = type.BaseType)
            if (type.Assembly == EngineAssembly) names.Add(EngineNames.GetValueOrDefault(type.Name, type.Name));
        return names.ToArray();
    }

    /// <summary>Whether an engine class of that name is the type or one of its bases.</summary>
    internal static bool IsClass(Type type, string name)
    {
        for (; type != null && type != typeof(object); type = type.BaseType)
            if (type.Assembly == EngineAssembly && EngineNames.GetValueOrDefault(type.Name, type.Name) == name) return true;
        return false;
    }

    /// <summary>Godot's <c>String.match</c>: case-sensitive, <c>*</c> any run, <c>?</c> one character.</summary>
    internal static bool Match(string text, string pattern)
    {
        int t = 0, p = 0, star = -1, mark = 0;
        while (t < text.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == text[t])) { t++; p++; }
            else if (p < pattern.Length && pattern[p] == '*') { star = p++; mark = t; }
            else if (star >= 0) { p = star + 1; t = ++mark; }
            else return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }

    private static string Key(string name) => name.Replace("_", "").ToLowerInvariant();

    internal static string SnakeCase(string name)
    {
        var b = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (char.IsUpper(c) && i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1]))) b.Append('_');
            b.Append(char.ToLowerInvariant(c));
        }
        return b.ToString();
    }

    // ---- properties by their engine (snake_case) or C# name ----

    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo> Properties = new();

    internal static PropertyInfo FindProperty(Type type, string name) => Properties.GetOrAdd((type, name), k =>
    {
        string key = Key(k.Item2);
        return k.Item1.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => Key(p.Name) == key && p.GetIndexParameters().Length == 0)
            .OrderBy(p => Depth(p.DeclaringType, k.Item1)).FirstOrDefault();
    });

    private static int Depth(Type declaring, Type type)
    {
        int d = 0;
        for (; type != null && type != declaring; type = type.BaseType) d++;
        return d;
    }

    /// <summary>Reads "name" or "name:sub" (a component such as <c>:x</c> or <c>:a</c> of a vector or colour).</summary>
    internal static bool TryGet(object target, string path, out object value)
    {
        value = null;
        var parts = path.Split(':');
        var prop = FindProperty(target.GetType(), parts[0]);
        if (prop == null || !prop.CanRead) return false;
        value = prop.GetValue(target);
        for (int i = 1; i < parts.Length; i++)
        {
            if (value == null || !TryGetMember(value, parts[i], out value)) return false;
        }
        return true;
    }

    internal static bool TrySet(object target, string path, object value)
    {
        var parts = path.Split(':');
        var prop = FindProperty(target.GetType(), parts[0]);
        if (prop == null || !prop.CanWrite) return false;
        if (parts.Length == 1) { prop.SetValue(target, ConvertTo(value, prop.PropertyType)); return true; }
        object whole = prop.GetValue(target);
        if (whole == null || !TrySetMember(ref whole, parts, 1, value)) return false;
        prop.SetValue(target, whole);
        return true;
    }

    private static bool TrySetMember(ref object box, string[] parts, int index, object value)
    {
        var type = box.GetType();
        string key = Key(parts[index]);
        var field = type.GetFields(Instance).FirstOrDefault(f => Key(f.Name) == key);
        var prop = field == null ? type.GetProperties(Instance).FirstOrDefault(p => Key(p.Name) == key && p.CanWrite) : null;
        if (field == null && prop == null) return false;
        var memberType = field?.FieldType ?? prop.PropertyType;
        if (index < parts.Length - 1)
        {
            object inner = field != null ? field.GetValue(box) : prop.GetValue(box);
            if (inner == null || !TrySetMember(ref inner, parts, index + 1, value)) return false;
            value = inner;
        }
        else value = ConvertTo(value, memberType);
        if (field != null) field.SetValue(box, value); else prop.SetValue(box, value);
        return true;
    }

    private static bool TryGetMember(object value, string name, out object result)
    {
        string key = Key(name);
        var type = value.GetType();
        var field = type.GetFields(Instance).FirstOrDefault(f => Key(f.Name) == key);
        if (field != null) { result = field.GetValue(value); return true; }
        var prop = type.GetProperties(Instance).FirstOrDefault(p => Key(p.Name) == key && p.CanRead && p.GetIndexParameters().Length == 0);
        result = prop?.GetValue(value);
        return prop != null;
    }

    // ---- conversions between Variant, boxed values and parameter types ----

    internal static object ConvertTo(object value, Type type)
    {
        if (value is Variant v) value = v.Obj;
        if (type == typeof(Variant)) return Variant.FromObject(value);
        if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value)) return value;
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsEnum) return Enum.ToObject(target, System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
        if (target == typeof(string)) return Variant.FromObject(value).AsString();
        if (target == typeof(StringName)) return new StringName(Variant.FromObject(value).AsString());
        if (target == typeof(NodePath)) return new NodePath(Variant.FromObject(value).AsString());
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
        {
            try { return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { }
        }
        return target.IsValueType ? Activator.CreateInstance(target) : null;
    }

    internal static object[] ConvertArgs(ParameterInfo[] parameters, IReadOnlyList<Variant> args)
    {
        var result = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
            result[i] = i < args.Count ? ConvertTo(args[i], parameters[i].ParameterType)
                : parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                : ConvertTo(null, parameters[i].ParameterType);
        return result;
    }

    /// <summary>Calls a method of the object by name (C# or snake_case), public or not, with converted arguments.</summary>
    internal static object CallMethod(object target, string name, IReadOnlyList<Variant> args)
    {
        string key = Key(name);
        MethodInfo method = null;
        for (var type = target.GetType(); type != null && method == null; type = type.BaseType)
            method = type.GetMethods(Instance | BindingFlags.DeclaredOnly)
                .Where(m => Key(m.Name) == key && !m.IsGenericMethodDefinition)
                .Where(m => args.Count <= m.GetParameters().Length && args.Count >= m.GetParameters().Count(p => !p.HasDefaultValue))
                .OrderBy(m => m.GetParameters().Length == args.Count ? 0 : 1).FirstOrDefault();
        if (method == null)
        {
            PrintError($"Method not found: {name} in {target.GetType().Name}.");
            return null;
        }
        return method.Invoke(target, ConvertArgs(method.GetParameters(), args));
    }

    // ---- signals: the C# events of the object, by name ----

    private static EventInfo FindEvent(Type type, string name)
    {
        string key = Key(name);
        for (; type != null; type = type.BaseType)
        {
            var evt = type.GetEvents(Instance | BindingFlags.DeclaredOnly).FirstOrDefault(e => Key(e.Name) == key);
            if (evt != null) return evt;
        }
        return null;
    }

    /// <summary>Raises the event of that name (its backing delegate); false when there is no such signal.</summary>
    internal static bool Emit(object source, string name, IReadOnlyList<Variant> args)
    {
        var evt = FindEvent(source.GetType(), name);
        if (evt == null) return false;
        var field = evt.DeclaringType.GetField(evt.Name, Instance | BindingFlags.DeclaredOnly);
        if (field?.GetValue(source) is Delegate handlers)
        {
            var invoke = handlers.GetType().GetMethod("Invoke");
            var converted = ConvertArgs(invoke.GetParameters(), args);
            foreach (var handler in handlers.GetInvocationList())
                Guard(() => handler.DynamicInvoke(converted));
        }
        return true;
    }

    private static readonly ConcurrentDictionary<Type, Func<Action<object[]>, Delegate>> Adapters = new();

    /// <summary>Subscribes a callback to the event of that name; returns the way to unsubscribe, or null.</summary>
    internal static Action Connect(object source, string name, Action<object[]> callback)
    {
        var evt = FindEvent(source.GetType(), name);
        if (evt == null) return null;
        var adapter = Adapters.GetOrAdd(evt.EventHandlerType, type =>
        {
            var cb = Expression.Parameter(typeof(Action<object[]>), "cb");
            var ps = type.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var call = Expression.Invoke(cb, Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
            var inner = Expression.Lambda(type, call, ps);
            return Expression.Lambda<Func<Action<object[]>, Delegate>>(Expression.Convert(inner, typeof(Delegate)), cb).Compile();
        });
        var handler = adapter(callback);
        var add = evt.GetAddMethod(true);
        var remove = evt.GetRemoveMethod(true);
        add.Invoke(source, [handler]);
        return () => remove.Invoke(source, [handler]);
    }

    // ---- interpolation for tweens ----

    private static readonly ConcurrentDictionary<Type, FieldInfo[]> FloatFields = new();

    internal static object Lerp(object from, object to, double t)
    {
        if (from is Variant fv) from = fv.Obj;
        if (to is Variant tv) to = tv.Obj;
        if (from == null) return t >= 1 ? to : from;
        if (to == null) return t >= 1 ? null : from;
        var type = from.GetType();
        if (IsNumber(from) && IsNumber(to))
        {
            double a = System.Convert.ToDouble(from, CultureInfo.InvariantCulture), b = System.Convert.ToDouble(to, CultureInfo.InvariantCulture);
            return ConvertTo(type == typeof(int) || type == typeof(long) ? Math.Round(a + (b - a) * t) : a + (b - a) * t, type);
        }
        var fields = FloatFields.GetOrAdd(type, ty => ty.IsValueType
            ? ty.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => f.FieldType == typeof(float)).ToArray() : []);
        if (fields.Length > 0 && to.GetType() == type)
        {
            object result = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(from);
            foreach (var f in fields)
            {
                float a = (float)f.GetValue(from), b = (float)f.GetValue(to);
                f.SetValue(result, (float)(a + (b - a) * t));
            }
            return result;
        }
        return t >= 1 ? to : from;
    }

    private static bool IsNumber(object o) => o is double or float or int or long or short or byte or uint or ulong;
}

// Vectors built field by field (the math types' own constructors are another part of the stand-in).
internal static class Vec
{
    internal static Vector2 V2(float x, float y) { var v = new Vector2(); v.X = x; v.Y = y; return v; }
    internal static Vector2I V2I(int x, int y) { var v = new Vector2I(); v.X = x; v.Y = y; return v; }
    internal static Vector3 V3(float x, float y, float z) { var v = new Vector3(); v.X = x; v.Y = y; v.Z = z; return v; }
}
