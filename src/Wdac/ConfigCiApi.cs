/*
 * Converts a policy XML document to its binary form through the CodeIntegrity library's
 * PolicyConverter type, found by reflection. Bind probes the type once for a loader and an
 * instance converter. The loader is a constructor or static factory taking a Stream or a path. The
 * converter writes to a Stream or a path, or returns bytes. Bind records which shapes it found and
 * throws ConfigCiApiMismatchException when either is missing. Convert then runs each document
 * through that pair, creating a per-call work folder only when a chosen shape needs a file path,
 * and deleting it afterwards.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace ValbeLor.Wdac;

/// <summary>
/// Binds Microsoft.Security.CodeIntegrity by reflection to the shape it has at this runtime rather than against a pinned version.
/// </summary>
internal sealed class ConfigCiApi
{
    /// <summary>
    /// Non-public members are included, so internal constructors and methods are found as well as
    /// public ones.
    /// </summary>
    private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private const BindingFlags Stat = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

    /// <summary>
    /// Set once by Bind; Convert branches on these, with input deciding how the loader is fed and
    /// output how the result is collected.
    /// </summary>
    private readonly In input;
    private readonly Func<object?[], object?> load;
    private readonly Out output;
    private readonly MethodInfo convert;

    private ConfigCiApi(In input, Func<object?[], object?> load, string loadName, Out output, MethodInfo convert)
    {
        this.input = input;
        this.load = load;
        this.output = output;
        this.convert = convert;
        // Reads like ".ctor(Stream) / SIConvertToBinary(Stream)" and prefixes the mismatch
        // messages Convert throws.
        Variant = loadName + " / " + Describe(convert);
    }

    public string Variant { get; }

    /// <summary>
    /// Resolves the loader and the converter against whatever version of the assembly this install carries.
    /// </summary>
    /// <param name="type">The assembly's `PolicyConverter`.</param>
    public static ConfigCiApi Bind(Type type)
    {
        // Loaders are tried in a fixed order: Stream constructor, string constructor, static
        // Stream factory, static string factory. The first hit wins, and the string forms switch
        // input to Path.
        var input = In.Stream;
        Func<object?[], object?>? load = null;
        string? loadName = null;
        var streamConstructor = type.GetConstructor(Inst, null, [typeof(Stream)], null);
        if (streamConstructor != null)
        {
            load = a => streamConstructor.Invoke(a);
            loadName = ".ctor(Stream)";
        }
        else
        {
            var pathConstructor = type.GetConstructor(Inst, null, [typeof(string)], null);
            if (pathConstructor != null)
            {
                input = In.Path;
                load = a => pathConstructor.Invoke(a);
                loadName = ".ctor(String)";
            }
            else
            {
                var streamFactory = Factory(type, typeof(Stream));
                if (streamFactory != null)
                {
                    load = a => streamFactory.Invoke(null, a);
                    loadName = Describe(streamFactory);
                }
                else
                {
                    var pathFactory = Factory(type, typeof(string));
                    if (pathFactory != null)
                    {
                        input = In.Path;
                        load = a => pathFactory.Invoke(null, a);
                        loadName = Describe(pathFactory);
                    }
                }
            }
        }

        (Out, MethodInfo)? convert = null;
        if (load != null)
        {
            // Converters are looked for only once a loader exists. The order is
            // SIConvertToBinary(Stream), then SIConvertToBinaryFile(string) before
            // SIConvertToBinary(string), then a parameterless SIConvertToBinary, which is accepted
            // only if it returns byte[].
            convert = Converter(type.GetMethod("SIConvertToBinary", Inst, null, [typeof(Stream)], null), Out.Stream)
                   ?? Converter(type.GetMethod("SIConvertToBinaryFile", Inst, null, [typeof(string)], null)
                        ?? type.GetMethod("SIConvertToBinary", Inst, null, [typeof(string)], null), Out.Path)
                   ?? Converter(type.GetMethod("SIConvertToBinary", Inst, null, Type.EmptyTypes, null), Out.Bytes);
            static (Out, MethodInfo)? Converter(MethodInfo? m, Out o) =>
                m != null && (o != Out.Bytes || m.ReturnType == typeof(byte[])) ? (o, m) : null;
        }

        if (load == null || convert == null)
        {
            // The message lists every constructor and every SIConvert* or static self-returning
            // method, so an unknown version's actual shape can be read from the error.
            throw new ConfigCiApiMismatchException(
                $"{type.FullName}: none of the known {(load == null ? "constructors" : "converters")} " +
                $"({string.Join(", ", type.GetConstructors(Inst).Select(x => ".ctor(" + Params(x) + ")").Concat(
                    type.GetMethods(Stat | Inst).Where(m => m.Name.StartsWith("SIConvert", StringComparison.Ordinal) || (m.IsStatic && m.ReturnType == type)).Select(Describe)))})");
        }

        return new ConfigCiApi(input, load, loadName!, convert.Value.Item1, convert.Value.Item2);
    }

    /// <summary>
    /// Takes the first static, non-generic method that returns the type and has exactly one
    /// parameter of exactly arg; a parameter of a base or derived type does not match.
    /// </summary>
    private static MethodInfo? Factory(Type type, Type arg) => type.GetMethods(Stat).FirstOrDefault(m =>
        m.ReturnType == type && m.GetParameters() is { Length: 1 } p && p[0]?.ParameterType == arg && !m.ContainsGenericParameters);

    private static string Params(MethodBase m) => string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name));
    private static string Describe(MethodInfo m) => (m.IsStatic ? "static " : "") + m.Name + "(" + Params(m) + ")";

    /// <summary>How the input is handed to it: an open Stream, or a path to a file on disk.</summary>
    private enum In { Stream, Path }
    // What the output is. Bytes is `byte[] SIConvertToBinary()`.
    private enum Out { Stream, Path, Bytes }
    /// <summary>Converts one policy document to its binary form.</summary>
    public byte[] Convert(byte[] xml, string workDir)
    {
        using var source = new MemoryStream(xml, writable: false);
        string? folder = null;
        try
        {
            object? policy;
            if (input == In.Stream)
            {
                // The loader receives the read-only MemoryStream over xml, which stays open until
                // Convert returns.
                policy = Invoke(() => load([source]));
            }
            else
            {
                // Path loaders get the XML written to policy.xml inside a fresh work folder.
                folder = WorkFolder(workDir);
                var xmlPath = Path.Combine(folder, "policy.xml");
                File.WriteAllBytes(xmlPath, xml);
                policy = Invoke(() => load([xmlPath]));
            }
            if (policy == null)
            {
                throw new ConfigCiApiMismatchException(Variant + ": the loader returned null");
            }
            switch (output)
            {
                case Out.Stream:
                {
                    using var sink = new MemoryStream();
                    Invoke(() => convert.Invoke(policy, [sink]));
                    return sink.ToArray();
                }
                case Out.Path:
                {
                    // Reuses the folder made for a path loader, so policy.xml and policy.cip sit
                    // side by side and the single delete in finally removes both.
                    folder ??= WorkFolder(workDir);
                    var path = Path.Combine(folder, "policy.cip");
                    Invoke(() => convert.Invoke(policy, [path]));
                    return File.ReadAllBytes(path);
                }
                default:
                    // A null or non-byte[] result becomes a mismatch rather than an empty array.
                    return Invoke(() => convert.Invoke(policy, [])) as byte[] ?? throw new ConfigCiApiMismatchException(Variant + ": no bytes returned");
            }
        }
        finally
        {
            // IO and access errors during cleanup are swallowed so they cannot replace the
            // conversion's result or its exception; other exceptions still propagate.
            if (folder != null) { try { Directory.Delete(folder, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
        }
    }

    // Under the protected store rather than %TEMP%.
    private static string WorkFolder(string workDir)
    {
        ProtectedStore.EnsureDirectory(workDir);
        // A new GUID in "N" form (32 hex digits, no hyphens) per call keeps concurrent conversions
        // from sharing files.
        var folder = Path.Combine(workDir, Guid.NewGuid().ToString("N"));
        ProtectedStore.EnsureDirectory(folder);
        return folder;
    }

    private static object? Invoke(Func<object?> call)
    {
        try
        {
            return call();
        }
        catch (TargetInvocationException t) when (t.InnerException is { } inner)
        {
            // An exception thrown inside the invoked member is rethrown as itself with its
            // original stack, so callers see the library's own error type instead of the
            // reflection wrapper.
            ExceptionDispatchInfo.Capture(inner).Throw();
            throw;
        }
        catch (Exception e) when (e is MissingMemberException or TargetParameterCountException or ArgumentException)
        {
            // Only failures of the reflective call itself, such as a wrong argument count or type,
            // become mismatches. An inner ArgumentException was already rethrown by the catch
            // above and is not converted here.
            throw new ConfigCiApiMismatchException(e.GetType().Name + ": " + e.Message);
        }
    }
}
