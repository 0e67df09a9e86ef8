namespace BribeRio.Guard.Core.Inspection;

/// <summary>
/// Shannon entropy over sliding windows of raw bytes. Packed, encrypted or compressed data comes
/// close to 8 bits per byte; text and source code stay well below.
/// </summary>
/// <param name="windowBits">Window size as a power of two: 10 gives 1024 bytes.</param>
/// <param name="threshold">Share of the 8-bit maximum from which a window is suspicious.</param>
/// <param name="ratio">Step between windows as a share of the window: 0.5 overlaps them by half.</param>
public sealed class BinaryEntropyScorer(int windowBits, float threshold, float ratio)
{
    public readonly record struct Window(int Offset, bool Suspicious);

    /// <summary>Input shorter than one window gives no window.</summary>
    public IEnumerable<Window> Analyze(byte[] bytes)
    {
        var size = 1 << windowBits;
        var step = Math.Max(1, (int)(size * ratio));
        var counts = new int[256];
        for (var offset = 0; offset + size <= bytes.Length; offset += step)
        {
            Array.Clear(counts);
            for (var i = offset; i < offset + size; i++)
                counts[bytes[i]]++;
            var entropy = 0.0;
            foreach (var count in counts)
            {
                if (count == 0)
                    continue;
                var p = (double)count / size;
                entropy -= p * Math.Log2(p);
            }
            yield return new Window(offset, entropy / 8 >= threshold);
        }
    }
}
