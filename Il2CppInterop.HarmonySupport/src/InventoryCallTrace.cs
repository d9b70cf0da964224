/*
 * Writes an opt-in, time- and count-limited trace of selected game method calls to a log file.
 * Type initialization opens the log only when the process executable name matches and an
 * activation file exists, then deletes that file so one arming yields one trace. Begin hands out a
 * call id, or 0 when tracing is off, past the deadline or over budget; Arguments, Finish and
 * Failure tag their lines with that id and skip id 0. Every write shares one lock and swallows its
 * own exceptions.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Il2CppInterop.HarmonySupport;

// File existence at startup enables this bounded diagnostic.
internal static class InventoryCallTrace
{
    /// <summary>
    /// Taken around every write so lines from concurrent calls stay whole and Counts and sequence
    /// stay consistent.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly Dictionary<string, int> Counts = new();
    /// <summary>
    /// Null means tracing is disabled for the whole process.
    /// </summary>
    private static readonly StreamWriter? Writer = Open();
    /// <summary>Fifteen minutes, measured from type initialization, which also opens the file.</summary>
    private static readonly long Deadline = Environment.TickCount64 + 15L * 60 * 1000;
    /// <summary>
    /// Pre-incremented in Begin, so the first id is 1 and 0 stays free to mean "not traced".
    /// </summary>
    private static int sequence;

    /// <summary>
    /// Returns false whenever the log is not open; otherwise compares the declaring type's full
    /// name and method name against a fixed list, so a Collect method matches only on the four
    /// listed pickup types.
    /// </summary>
    internal static bool Matches(MethodBase method) => Writer != null && (method.DeclaringType?.FullName, method.Name) switch
    {
        ("TheForest.Items.Inventory.PlayerInventory", "TryEquip" or "AddItem")
        or ("Sons.Inventory.InventoryEdibleItem", "TryPerformAction")
        or ("TheForest.Player.Actions.PlayerConsumeItemAction", "ConsumeItem" or "ApplyStats" or "ConsumeComplete")
        or ("Sons.Gameplay.PickUp" or "Sons.Gameplay.ClothingPickUp" or "Sons.Gameplay.GatherablePickup" or "Sons.Gameplay.ZiplinePickup", "Collect")
        or ("Sons.Inventory.InventoryLayoutItemGroup", "OnInteractWithItem") => true,
        _ => false
    };

    private static StreamWriter? Open()
    {
        try
        {
            // A null ProcessPath yields a null file name, which fails this comparison and disables
            // tracing.
            if (!string.Equals(Path.GetFileName(Environment.ProcessPath), "SonsOfTheForest.exe", StringComparison.OrdinalIgnoreCase))
                return null;
            var runtime = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "OpenACAI", "Runtime");
            var activationFile = Path.Combine(runtime, "inventory-diagnostic.once");
            if (!File.Exists(activationFile))
                return null;
            // CreateNew throws if the file already exists; the UTC second and process id in the
            // name keep runs apart, and a clash falls through to the outer catch. AutoFlush puts
            // each line on disk as soon as it is written.
            var writer = new StreamWriter(new FileStream(
                Path.Combine(runtime, "inventory-diagnostic-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Environment.ProcessId + ".log"),
                FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
            try
            {
                writer.WriteLine("Inventory call diagnostic; bounded to 15 minutes and 64 calls per signature; no gameplay changes.");
                // Arming is consumed only after the complete diagnostic file exists.
                File.Delete(activationFile);
                return writer;
            }
            catch
            {
                // If the header or the delete fails, the writer is closed and the outer catch
                // disables tracing; a failed header leaves the activation file in place.
                writer.Dispose();
                throw;
            }
        }
        catch
        {
            return null;
        }
    }
    public static int Begin(string signature)
    {
        try
        {
            lock (Sync)
            {
                if (Writer == null || Environment.TickCount64 >= Deadline)
                    return 0;
                // A new signature reads as 0 uses; the 65th call with the same signature finds 64
                // and is not logged.
                Counts.TryGetValue(signature, out var used);
                if (used >= 64)
                    return 0;
                Counts[signature] = used + 1;
                var id = ++sequence;
                // Round-trip ISO 8601 timestamp in UTC.
                Writer.WriteLine(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " #" + id + " ENTER " + signature);
                return id;
            }
        }
        catch
        {
            return 0;
        }
    }

    public static void Arguments(int id, object?[] values)
    {
        // A nonzero id is only issued while Writer is non-null, which is why the later Writer! is
        // sound.
        if (id == 0)
            return;
        try
        {
            lock (Sync)
                for (var i = 0; i < values.Length; i++)
                    Writer!.WriteLine("#" + id + " ARG " + i + " " + Describe(values[i]));
        }
        catch
        {
        }
    }

    public static void Finish(int id, object? result)
    {
        if (id == 0)
            return;
        try
        {
            lock (Sync)
                Writer!.WriteLine("#" + id + " RETURN " + Describe(result));
        }
        catch
        {
        }
    }

    public static void Failure(int id, Exception? error, object?[] values)
    {
        if (id == 0)
            return;
        try
        {
            lock (Sync)
            {
                // A null error concatenates as an empty string.
                Writer!.WriteLine("#" + id + " FAIL " + error);
                for (var i = 0; i < values.Length; i++)
                {
                    Writer.WriteLine("#" + id + " FAILED-ARG " + i + " " + Describe(values[i]));
                    // For a wrapper of a constructed Il2CppSystem.Nullable type, finds a named
                    // loaded assembly, closes its nested generic storage type over the argument's
                    // type, and logs that type's private static Class pointer beside the actual
                    // class logged above.
                    if (values[i] is Il2CppObjectBase observed && observed.GetType() is { IsGenericType: true } observedType
                        && observedType.GetGenericTypeDefinition() == typeof(Il2CppSystem.Nullable<>)
                        && AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Modstoke.Preloader") is { } preloader
                        && preloader.GetType("Modstoke.Preloader.InteropNativeValueStorage+ValueType`1") is { } storageType
                        && storageType.MakeGenericType(observedType).GetField("Class", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) is nint expected)
                        Writer.WriteLine("#" + id + " STORAGE-EXPECTED " + ClassName(expected) + " @0x" + expected.ToString("X"));
                }
            }
        }
        catch
        {
        }
    }

    private static string Describe(object? value)
    {
        if (value is null)
            return "null";
        // Primitives and enums print as invariant text, such as 3.5 as "3.5"; other managed
        // objects print only their type name.
        if (value is not Il2CppObjectBase instance)
            return value.GetType().IsPrimitive || value.GetType().IsEnum ? Convert.ToString(value, CultureInfo.InvariantCulture)! : value.GetType().FullName!;
        var managed = value.GetType();
        var actual = instance.ObjectClass;
        // The pointer registered for the wrapper type; a mismatch with actual shows the wrapper
        // disagrees with the native object.
        var expected = Il2CppClassPointerStore.GetNativeClassPointer(managed);
        var result = managed.FullName + " actual=" + ClassName(actual) + " @0x" + actual.ToString("X") + " expected=" + ClassName(expected) + " @0x" + expected.ToString("X");
        if (IL2CPP.il2cpp_class_is_valuetype(actual))
        {
            var align = 0u;
            var size = IL2CPP.il2cpp_class_value_size(actual, ref align);
            // Only small value types without references are dumped; a 12-byte struct of three ints
            // yields 24 hex characters.
            if (size > 0 && size <= 32 && !IL2CPP.il2cpp_class_has_references(actual))
            {
                var bytes = new byte[size];
                Marshal.Copy(IL2CPP.il2cpp_object_unbox(instance.Pointer), bytes, 0, size);
                result += " payload=" + Convert.ToHexString(bytes);
            }
        }
        // Keeps the wrapper reachable until its raw Pointer has been read.
        GC.KeepAlive(value);
        return result;
    }

    private static string ClassName(nint klass)
    {
        if (klass == IntPtr.Zero)
            return "<none>";
        // The runtime allocates this name buffer; the finally frees it even if conversion throws.
        var pointer = IL2CPP.il2cpp_type_get_name(IL2CPP.il2cpp_class_get_type(klass));
        try { return Marshal.PtrToStringUTF8(pointer) ?? "<unknown>"; }
        finally { if (pointer != IntPtr.Zero) IL2CPP.il2cpp_free(pointer); }
    }
}
