/*
 * Looks up methods and type layouts through the game's IL2CPP runtime exports, for the
 * compatibility check. Resolve finds a class by assembly image and dotted name and builds a
 * MethodIdentity for every method on it. It passes these to MethodSignatures.Unique and turns the
 * single match's code pointer into an offset from the module base. Validate can first walk a chain
 * of fields from an owner class to the target type. It then compares value size, each field's
 * offset, type and static flag, and reports all mismatches in one exception. Field handles found
 * by Validate build up in Fields across calls.
 */
using System.Runtime.InteropServices;

namespace InFalsusChartAudio;

// Reads method addresses and type layouts from the game's IL2CPP runtime.
public sealed class Il2CppMetadata : IGameMetadata {
    /// <summary>
    /// Every binding targets the library named GameAssembly with the cdecl convention; name getters
    /// return native char pointers that Text reads.
    /// </summary>
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_domain_get();
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_domain_get_assemblies(nint domain, out nuint size);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_assembly_get_image(nint assembly);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_image_get_name(nint image);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_class_from_name(nint image, string ns, string name);
    /// <summary>
    /// The iterator starts at zero and is advanced by the runtime on each call; a zero result ends
    /// the enumeration, as the loops in FieldsOf and Resolve rely on.
    /// </summary>
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_class_get_methods(nint klass, ref nint iter);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_method_get_name(nint method);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_method_get_return_type(nint method);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern uint il2cpp_method_get_param_count(nint method);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_method_get_param(nint method, uint index);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern uint il2cpp_method_get_flags(nint method, out uint implementation);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private static extern bool il2cpp_method_is_generic(nint method);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_type_get_name(nint type);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern void il2cpp_free(nint memory);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_class_from_type(nint type);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_class_get_fields(nint klass, ref nint iter);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_field_get_name(nint field);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern nint il2cpp_field_get_type(nint field);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern int il2cpp_field_get_flags(nint field);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern int il2cpp_field_get_offset(nint field);
    [DllImport("GameAssembly", CallingConvention = CallingConvention.Cdecl)] private static extern int il2cpp_class_value_size(nint klass, out uint alignment);

    /// <summary>
    /// Base address of the loaded module; Resolve subtracts it from a method's code pointer, so a
    /// pointer at base + 0x1234 yields 0x1234.
    /// </summary>
    private readonly nint module;
    /// <summary>
    /// Keyed by the contract's Type plus "." plus the field name, even when the class was reached
    /// through a FieldPath. Later Validate calls overwrite matching keys and keep the rest.
    /// </summary>
    public IDictionary<string, IntPtr> Fields { get; } = new Dictionary<string, IntPtr>();
    public Il2CppMetadata(nint module) => this.module = module;

    /// <summary>
    /// Reads a null-terminated ANSI string; unlike TypeName, the pointer is not passed to
    /// il2cpp_free.
    /// </summary>
    private static string Text(nint text) => Marshal.PtrToStringAnsi(text);

    // The runtime allocates each type name for the caller, which frees it.
    private static string TypeName(nint type) {
        nint name = il2cpp_type_get_name(type);
        try { return Text(name); } finally { il2cpp_free(name); }
    }

    /// <summary>
    /// Strips a trailing ".dll" in any case so image names and catalog names compare equal, e.g.
    /// "Assembly-CSharp.DLL" becomes "Assembly-CSharp".
    /// </summary>
    private static string Bare(string assembly) => assembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? assembly[..^4] : assembly;

    private static nint Class(string assembly, string type) {
        // The runtime returns an array of count assembly pointers, each IntPtr.Size bytes wide.
        nint list = il2cpp_domain_get_assemblies(il2cpp_domain_get(), out nuint count), image = nint.Zero;
        // The loop stops at the first image whose bare name matches; any later image with the same
        // name is never considered.
        for (int i = 0; i < (int)count && image == nint.Zero; i++) {
            nint candidate = il2cpp_assembly_get_image(Marshal.ReadIntPtr(list, i * IntPtr.Size));
            if (Bare(Text(il2cpp_image_get_name(candidate))) == Bare(assembly)) image = candidate;
        }
        if (image == nint.Zero) throw new InvalidDataException("Missing game image " + assembly);
        // Splits at the last dot, so "Game.Chart" asks for namespace "Game" and name "Chart",
        // while "Entry" with no dot uses namespace "" and name "Entry".
        int dot = type.LastIndexOf('.');
        nint klass = il2cpp_class_from_name(image, dot < 0 ? "" : type[..dot], type[(dot + 1)..]);
        if (klass == nint.Zero) throw new InvalidDataException("Missing game class " + type);
        return klass;
    }

    /// <summary>
    /// Maps each field name on the class to its handle; if two fields share a name, the later one
    /// wins.
    /// </summary>
    private static Dictionary<string, nint> FieldsOf(nint klass) {
        var fields = new Dictionary<string, nint>();
        nint iter = nint.Zero, field;
        while ((field = il2cpp_class_get_fields(klass, ref iter)) != nint.Zero) fields[Text(il2cpp_field_get_name(field))] = field;
        return fields;
    }

    /// <summary>
    /// Builds an identity for every method on the class, copying expected.Key into each so only
    /// name, return, parameters, static and generic tell candidates apart; Unique then throws on
    /// none or several matches.
    /// </summary>
    public int Resolve(MethodIdentity expected) {
        nint klass = Class(expected.Assembly, expected.Type);
        var candidates = new Dictionary<MethodIdentity, nint>();
        nint iter = nint.Zero, method;
        while ((method = il2cpp_class_get_methods(klass, ref iter)) != nint.Zero) {
            // Sized by the runtime's parameter count; each parameter's type name is read and freed
            // through TypeName.
            var parameters = new string[il2cpp_method_get_param_count(method)];
            for (int i = 0; i < parameters.Length; i++) parameters[i] = TypeName(il2cpp_method_get_param(method, (uint)i));
            // Static is bit 0x10 of the method flags, so two overloads with the same parameters
            // differ when only one carries that bit.
            candidates.Add(new MethodIdentity {
                Key = expected.Key, Name = Text(il2cpp_method_get_name(method)), Return = TypeName(il2cpp_method_get_return_type(method)),
                Parameters = parameters, Static = (il2cpp_method_get_flags(method, out _) & 0x10) != 0, Generic = il2cpp_method_is_generic(method)
            }, method);
        }
        // The method pointer is the MethodInfo's first field. Only the match's is read: generic
        // definitions have none, which would not fit an RVA.
        return checked((int)(Marshal.ReadIntPtr(candidates[MethodSignatures.Unique(expected, candidates.Keys)]) - module));
    }

    /// <summary>
    /// Checks one type against its contract and throws one exception naming every mismatch. A type
    /// with an OwnerType is reached from that class through the types of the FieldPath fields.
    /// </summary>
    public void Validate(TypeContract contract) {
        // The walk starts at OwnerType when one is given, otherwise directly at Type with no path
        // steps expected.
        string reached = string.IsNullOrEmpty(contract.OwnerType) ? contract.Type : contract.OwnerType;
        nint klass = Class(contract.Assembly, reached);
        // A null FieldPath counts as empty. Each step moves klass to the class of the named
        // field's type, and reached keeps that type's runtime name. For example, owner Game.Track
        // with path ["lanes"] ends on the class of Game.Lane.
        foreach (string step in contract.FieldPath ?? new string[0]) {
            if (!FieldsOf(klass).TryGetValue(step, out nint field)) throw new InvalidDataException(contract.Type + ": missing path field " + step);
            nint type = il2cpp_field_get_type(field);
            reached = TypeName(type);
            klass = il2cpp_class_from_type(type);
        }
        // A wrong endpoint throws at once instead of joining the error list, because every later
        // check would run on the wrong class.
        if (MethodSignatures.Normalize(reached) != MethodSignatures.Normalize(contract.Type)) throw new InvalidDataException(contract.Type + ": path reaches " + reached);
        var errors = new List<string>();
        // The runtime's value size is compared only when the contract gives a positive ValueSize;
        // zero or less skips the check.
        int size = il2cpp_class_value_size(klass, out _);
        if (contract.ValueSize > 0 && size != contract.ValueSize) errors.Add("value size " + size + ", expected " + contract.ValueSize);
        Dictionary<string, nint> fields = FieldsOf(klass);
        foreach (FieldContract expected in contract.Fields) {
            if (!fields.TryGetValue(expected.Name, out nint field)) { errors.Add("missing field " + expected.Name); continue; }
            // The handle is stored before the offset, type and static checks, so a field that
            // exists is recorded even if Validate then throws.
            Fields[contract.Type + "." + expected.Name] = field;
            int offset = il2cpp_field_get_offset(field);
            string type = TypeName(il2cpp_field_get_type(field));
            // Static is read as bit 0x10 of the field flags, the same bit Resolve tests on
            // methods.
            bool isStatic = (il2cpp_field_get_flags(field) & 0x10) != 0;
            // Offsets are reported in hex, e.g. "_speed offset 0x10, expected 0x18".
            if (offset != expected.Offset) errors.Add(expected.Name + " offset 0x" + offset.ToString("X") + ", expected 0x" + expected.Offset.ToString("X"));
            if (MethodSignatures.Normalize(type) != MethodSignatures.Normalize(expected.Type)) errors.Add(expected.Name + " type " + type + ", expected " + expected.Type);
            if (isStatic != expected.Static) errors.Add(expected.Name + (isStatic ? " is static" : " is not static"));
        }
        // When the contract is not Partial, every field on the class that the contract does not
        // name is reported, static fields included.
        if (!contract.Partial)
            foreach (string extra in fields.Keys.Except(contract.Fields.Select(x => x.Name))) errors.Add("unexpected field " + extra);
        // All errors go into one message, "Type: first, second, …", in contract order with
        // unexpected fields last.
        if (errors.Count > 0) throw new InvalidDataException(contract.Type + ": " + string.Join(", ", errors));
    }
}
