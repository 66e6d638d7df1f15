using System.Text;

namespace Wing.Tests;

/// <summary>
/// A whisper.cpp model in its ggml file format, with the layout the real ones have and random
/// weights: four layers a side as in the smallest real one, but eight wide, so a test can make it. The real loading and decoding
/// code runs through it; what it hears is noise.
/// </summary>
public static class TinyWhisper
{
    const int Vocab = 51865, AudioCtx = 1500, State = 8, Heads = 2, Layers = 4, TextCtx = 448, Mels = 80, Bins = 201;
    /// <summary>The ordinary tokens before the special ones; each is a word here.</summary>
    const int Words = 50257;

    /// <summary>Writes the model; with <paramref name="size"/>, its last word is long enough to make the file that size.</summary>
    public static void Write(string file, long size = 0)
    {
        var rng = new Random(7);
        var head = new MemoryStream();
        var h = new BinaryWriter(head);
        h.Write(0x67676d6c);
        foreach (var v in new[] { Vocab, AudioCtx, State, Heads, Layers, TextCtx, State, Heads, Layers, Mels, 1 }) h.Write(v);
        h.Write(Mels);
        h.Write(Bins);
        for (var i = 0; i < Mels * Bins; i++) h.Write((float)(rng.NextDouble() * 0.02));
        h.Write(Words);
        // The decoder looks the space up by name, as it is in the real vocabulary (220).
        for (var i = 0; i < Words - 1; i++) Token(h, i == 220 ? " " : " w" + i);

        var body = new MemoryStream();
        var b = new BinaryWriter(body);
        // As in a half-precision model: the matrices and the convolutions are F16, the rest F32.
        void T(string name, float? fill, params int[] ne)
        {
            var half = ne.Length == 3 || (ne.Length == 2 && ne[0] > 1 && !name.Contains("positional"));
            b.Write(ne.Length);
            b.Write(Encoding.ASCII.GetByteCount(name));
            b.Write(half ? 1 : 0);
            foreach (var n in ne) b.Write(n);
            b.Write(Encoding.ASCII.GetBytes(name));
            for (var i = ne.Aggregate(1, (x, y) => x * y); i > 0; i--)
            {
                var value = fill ?? (float)((rng.NextDouble() - 0.5) * 0.1);
                if (half) b.Write((Half)value);
                else b.Write(value);
            }
        }
        void Norm(string name, int n) { T(name + ".weight", 1, n); T(name + ".bias", 0, n); }
        void Linear(string name, int inner, int outer, bool bias = true)
        {
            T(name + ".weight", null, inner, outer);
            if (bias) T(name + ".bias", 0, outer);
        }
        void Attention(string name)
        {
            Linear(name + ".query", State, State);
            Linear(name + ".key", State, State, bias: false);
            Linear(name + ".value", State, State);
            Linear(name + ".out", State, State);
        }
        void Block(string name, bool cross)
        {
            Norm(name + ".mlp_ln", State);
            Linear(name + ".mlp.0", State, 4 * State);
            Linear(name + ".mlp.2", 4 * State, State);
            Norm(name + ".attn_ln", State);
            Attention(name + ".attn");
            if (!cross) return;
            Norm(name + ".cross_attn_ln", State);
            Attention(name + ".cross_attn");
        }
        T("encoder.positional_embedding", null, State, AudioCtx);
        T("encoder.conv1.weight", null, 3, Mels, State);
        T("encoder.conv1.bias", 0, 1, State);
        T("encoder.conv2.weight", null, 3, State, State);
        T("encoder.conv2.bias", 0, 1, State);
        Norm("encoder.ln_post", State);
        for (var i = 0; i < Layers; i++) Block($"encoder.blocks.{i}", cross: false);
        T("decoder.positional_embedding", null, State, TextCtx);
        T("decoder.token_embedding.weight", null, State, Vocab);
        Norm("decoder.ln", State);
        for (var i = 0; i < Layers; i++) Block($"decoder.blocks.{i}", cross: true);

        var last = " w" + (Words - 1);
        if (size > 0) last += new string('w', (int)(size - head.Length - 4 - last.Length - body.Length));
        Token(h, last);
        using var f = File.Create(file);
        head.WriteTo(f);
        body.WriteTo(f);
    }

    static void Token(BinaryWriter w, string word)
    {
        var bytes = Encoding.UTF8.GetBytes(word);
        w.Write(bytes.Length);
        w.Write(bytes);
    }

    /// <summary>A 16 kHz mono 16-bit WAV: a rising tone under noise, loud enough not to be a pause.</summary>
    public static void Wav(string file, double seconds)
    {
        var rng = new Random(3);
        var samples = (int)(16000 * seconds);
        using var w = new BinaryWriter(File.Create(file));
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        for (var i = 0; i < samples; i++)
            w.Write((short)(6000 * Math.Sin(2 * Math.PI * (200 + i / 40.0) * i / 16000) + rng.Next(-800, 800)));
    }
}
