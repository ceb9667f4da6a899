#if NETFRAMEWORK
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Members that .NET Framework 4.8 lacks and the desktop (with the linked 001_Application text
// steps) calls. They live in the global namespace so that every file sees them without a using.

/// <summary>
/// The float maths that net48 has only for double.
/// </summary>
internal static class MathF
{
    public static float Abs(float x) => Math.Abs(x);

    public static float Sin(float x) => (float)Math.Sin(x);
}

internal static class Net48Polyfills
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(StringSplitOptions)
    {
        /// <summary>The value that newer frameworks give TrimEntries; the Split below honours it.</summary>
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(string text)
    {
        public bool Contains(char value) => text.IndexOf(value) >= 0;

        public bool Contains(string value, StringComparison comparison) => text.IndexOf(value, comparison) >= 0;

        public bool StartsWith(char value) => text.Length > 0 && text[0] == value;

        public bool EndsWith(char value) => text.Length > 0 && text[text.Length - 1] == value;

        /// <summary>
        /// net48 has no Split(char, options) and rejects the TrimEntries flag, so both are done
        /// here: entries are trimmed first, and then the empty ones are removed when asked.
        /// </summary>
        public string[] Split(char separator, StringSplitOptions options)
        {
            var trim = (options & StringSplitOptions.TrimEntries) != 0;
            var removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
            var result = new List<string>();
            foreach (var part in text.Split(separator))
            {
                var entry = trim ? part.Trim() : part;
                if (!removeEmpty || entry.Length > 0)
                {
                    result.Add(entry);
                }
            }

            return result.ToArray();
        }
    }

    /// <summary>
    /// The grey hint in an empty box is the Edit control's cue banner on Windows; elsewhere the
    /// text is only kept.
    /// </summary>
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var value) ? value.Text : string.Empty;
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, new PlaceholderHolder(value));
                if (box.IsHandleCreated)
                {
                    ApplyCueBanner(box, value);
                }
                else
                {
                    box.HandleCreated += (_, _) => ApplyCueBanner(box, box.PlaceholderText);
                }
            }
        }
    }

    private static readonly ConditionalWeakTable<TextBox, PlaceholderHolder> Placeholders = new();

    private sealed class PlaceholderHolder(string text)
    {
        public string Text { get; } = text;
    }

    private const int EmSetCueBanner = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    private static void ApplyCueBanner(TextBox box, string text)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            SendMessage(box.Handle, EmSetCueBanner, (IntPtr)1, text);
        }
    }
}
#endif
