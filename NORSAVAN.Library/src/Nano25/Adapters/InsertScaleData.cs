using System;

namespace NORSAVAN.Library.Nano25.Adapters;

/// <summary>
/// Accumulates only top-level AcDbBlockReference scale codes in insertion order.
/// Nested templates and database X-data do not define the document entity.
/// </summary>
internal sealed class InsertScaleData
{
    readonly double[] _scales = { 1.0, 1.0, 1.0 };
    readonly bool[] _written = new bool[3];
    bool _inBlock;
    bool _seenBlock;
    bool _extendedData;

    internal void Text(int code, string value)
    {
        if (code == 100)
        {
            // Any subclass marker ends the previous block section; markers inside extended data
            // never start one.
            _inBlock = !_extendedData && value == "AcDbBlockReference";
            if (_inBlock)
            {
                // Duplicate subclass membership makes owner data ambiguous.
                if (_seenBlock) throw new InvalidOperationException("DuplicateBlockSubclass");
                _seenBlock = true;
            }
        }
        else if (code is 0 or 1001)
        {
            _inBlock = false;
            // Group code 1001 begins extended data, after which no later block marker counts.
            if (code == 1001) _extendedData = true;
        }
    }

    internal void BeginExtendedData()
    {
        _extendedData = true;
        _inBlock = false;
    }

    internal void Number(int code, double value)
    {
        // Only codes 41 to 43 inside the block section are scale values; 41 is X, 42 is Y and 43
        // is Z.
        if (!_inBlock || code < 41 || code > 43) return;
        // Zero cannot be represented as a nominal block scale here.
        if (!double.IsFinite(value) || value == 0.0)
            throw new InvalidOperationException("InvalidNominalBlockScale");
        var index = code - 41;
        // The same code repeated with an equal value is accepted; a different value throws.
        if (_written[index] && _scales[index] != value)
            throw new InvalidOperationException("ConflictingNominalBlockScale");
        _scales[index] = value;
        _written[index] = true;
    }

    /// <summary>
    /// Axes never written stay at 1.0; for example only 42 = 2 yields {1, 2, 1}.
    /// </summary>
    internal double[] Read()
    {
        if (!_seenBlock) throw new InvalidOperationException("BlockScaleSubclassMissing");
        // A copy is returned so callers cannot change the accumulated values.
        return (double[])_scales.Clone();
    }
}
