/*
 * Checks how ManagedValueLayout measures plain structs: field offsets, padding, alignment, packing
 * and nesting under sequential layout. Each nested struct field carries its own layout. Types
 * without plain value storage are refused with NotSupportedException.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.Injection;
using Xunit;

namespace Tests;

public class ManagedValueLayoutTests
{
    /// <summary>
    /// Flag at 0, Value aligned up to 8, Tail at 16; the size rounds 18 up to 24 for alignment 8.
    /// </summary>
    private struct Padded
    {
        public byte Flag;
        public long Value;
        public short Tail;
    }

    /// <summary>
    /// Count takes bytes 0 to 3, then Inner aligns to 8, so the total is 8 + 24 = 32.
    /// </summary>
    private struct Outer
    {
        public int Count;
        public Padded Inner;
    }

    /// <summary>
    /// Pack 2 caps the int's alignment at 2: Flag at 0, Value at 2, size 6.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct Packed
    {
        public byte Flag;
        public int Value;
    }

    /// <summary>
    /// Fields come out by offset, and the two at offset 0 keep declaration order, so Whole precedes
    /// Low and High at 4 comes last.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct Overlapping
    {
        [FieldOffset(4)] public int High;
        [FieldOffset(0)] public long Whole;
        [FieldOffset(0)] public int Low;
    }

    private struct WithReference
    {
        public string Text;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct AutoLayout
    {
        public int Value;
    }

    private unsafe struct WithFixedBuffer
    {
        public fixed byte Bytes[4];
    }

    private unsafe struct WithFunctionPointer
    {
        public delegate* unmanaged<void> Callback;
    }

    [InlineArray(4)]
    private struct Inline
    {
        public int Element;
    }

    private struct Generic<T>
    {
        public T Value;
    }

    [Fact]
    public void MeasuresPaddingAlignmentAndNestedFields()
    {
        var layout = ManagedValueLayout.Create(typeof(Outer));

        Assert.Equal(32, layout.Size);
        Assert.Equal(8, layout.Alignment);
        Assert.Equal([0, 8], layout.Fields.Select(field => field.Offset));
        var inner = layout.Fields[1].Layout;
        Assert.Same(typeof(Padded), inner.Type);
        Assert.Equal(24, inner.Size);
        Assert.Equal([0, 8, 16], inner.Fields.Select(field => field.Offset));
    }

    [Fact]
    public void HonoursPackingAndOrdersOverlappingFieldsByToken()
    {
        var packed = ManagedValueLayout.Create(typeof(Packed));
        Assert.Equal((6, 2, 2), (packed.Size, packed.Alignment, packed.Packing));
        Assert.Equal([0, 2], packed.Fields.Select(field => field.Offset));

        var overlapping = ManagedValueLayout.Create(typeof(Overlapping));
        Assert.Equal(["Whole", "Low", "High"], overlapping.Fields.Select(field => field.Field.Name));
    }

    [Fact]
    public void IntrinsicTypesHaveNoFields()
    {
        // Intrinsic types are measured whole with no fields; nint measuring 8 bytes holds only in
        // a 64-bit process.
        var layout = ManagedValueLayout.Create(typeof(nint));
        Assert.Equal((8, 8), (layout.Size, layout.Alignment));
        Assert.Empty(layout.Fields);
        // An enum measures as its underlying int.
        Assert.Equal(4, ManagedValueLayout.Create(typeof(DayOfWeek)).Size);
    }

    /// <summary>
    /// Each case lacks plain value storage: a reference field, auto layout, a fixed buffer, a
    /// function pointer, an inline array, an open generic, a reference type or a pointer type.
    /// </summary>
    [Theory]
    [InlineData(typeof(WithReference))]
    [InlineData(typeof(AutoLayout))]
    [InlineData(typeof(WithFixedBuffer))]
    [InlineData(typeof(WithFunctionPointer))]
    [InlineData(typeof(Inline))]
    [InlineData(typeof(Generic<>))]
    [InlineData(typeof(string))]
    [InlineData(typeof(int*))]
    public void RefusesTypesWithoutPlainValueStorage(Type type) =>
        Assert.Throws<NotSupportedException>(() => ManagedValueLayout.Create(type));

    [Fact]
    public void FunctionPointerFieldsAreToldApartFromPointers()
    {
        Assert.True(ManagedValueLayout.IsFunctionPointerField(typeof(WithFunctionPointer).GetField("Callback")!));
        Assert.False(ManagedValueLayout.IsFunctionPointerField(typeof(Padded).GetField("Value")!));
    }
}
