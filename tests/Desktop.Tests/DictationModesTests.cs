/*
 * Tests the pure helpers that choose dictation modes and map them to text-transform arguments, and
 * the definitions of the recording shortcuts. Mode rows give the current mode and whether
 * translation and literate cleanup are allowed. They expect the next mode in the cycle, the
 * visible list, or the cleanup and translation pair. Shortcut rows list the virtual-key codes that
 * are down and check whether the shortcut counts as held.
 */
using Application.TransformText;
using Desktop.Helpers;
using Desktop.Models;
using Xunit;

namespace Desktop.Tests;

public sealed class DictationModesTests
{
    /// <summary>
    /// From the rows, the cycle order is Quick → Literate → Translate → Quick, and disallowed modes
    /// are skipped. With only translation allowed, Quick goes straight to Translate; with neither
    /// allowed, Quick stays Quick.
    /// </summary>
    [Theory]
    [InlineData(DictationModeId.Quick, true, true, DictationModeId.Literate)]
    [InlineData(DictationModeId.Translate, true, true, DictationModeId.Quick)]
    [InlineData(DictationModeId.Quick, true, false, DictationModeId.Translate)]
    [InlineData(DictationModeId.Literate, false, true, DictationModeId.Quick)]
    [InlineData(DictationModeId.Quick, false, false, DictationModeId.Quick)]
    public void GetNext_CyclesThroughAllowedModes(DictationModeId current, bool canTranslate, bool canLiterate, DictationModeId expected)
    {
        Assert.Equal(expected, DictationModes.GetNext(current, canTranslate, canLiterate));
    }

    /// <summary>
    /// The visible list holds the allowed modes plus the first locked one. With neither allowed,
    /// Literate still shows but Translate does not; with literate allowed, Translate is shown as
    /// the locked mode.
    /// </summary>
    [Theory]
    [InlineData(false, true, new[] { DictationModeId.Quick, DictationModeId.Literate, DictationModeId.Translate })]
    [InlineData(false, false, new[] { DictationModeId.Quick, DictationModeId.Literate })]
    public void GetVisibleModes_ShowsAllowedModesAndTheNextLockedOne(bool canTranslate, bool canLiterate, DictationModeId[] expected)
    {
        Assert.Equal(expected, DictationModes.GetVisibleModes(canTranslate, canLiterate));
    }

    /// <summary>
    /// Only Translate sets a translation target. Literate and Translate both use light cleanup, and
    /// Quick uses none.
    /// </summary>
    [Theory]
    [InlineData(DictationModeId.Quick, CleanupModeId.None, TranslationTargetId.None)]
    [InlineData(DictationModeId.Literate, CleanupModeId.Light, TranslationTargetId.None)]
    [InlineData(DictationModeId.Translate, CleanupModeId.Light, TranslationTargetId.English)]
    public void ToTransformArgs_TranslatesOnlyInTranslateMode(DictationModeId mode, CleanupModeId cleanup, TranslationTargetId translation)
    {
        Assert.Equal((cleanup, translation), DictationModes.ToTransformArgs(mode));
    }
}

public sealed class ShortcutDefinitionTests
{
    /// <summary>
    /// Windows virtual-key codes for left and right Ctrl, left and right Win, and Space.
    /// </summary>
    private const int LCtrl = 0xA2, RCtrl = 0xA3, LWin = 0x5B, RWin = 0x5C, Space = 0x20;

    [Theory]
    [InlineData(RecordShortcutId.CtrlWin, new[] { LCtrl, LWin }, true)]
    [InlineData(RecordShortcutId.CtrlWin, new[] { LCtrl }, false)]
    [InlineData(RecordShortcutId.CtrlWin, new[] { LWin }, false)]
    [InlineData(RecordShortcutId.CtrlSpace, new[] { RCtrl, Space }, true)]
    [InlineData(RecordShortcutId.CtrlSpace, new[] { LCtrl, Space, LWin }, false)]
    [InlineData(RecordShortcutId.RightCtrl, new[] { RCtrl }, true)]
    [InlineData(RecordShortcutId.RightCtrl, new[] { LCtrl }, false)]
    public void RecordShortcut_IsHeldOnlyByItsKeys_WhichItReserves(RecordShortcutId id, int[] down, bool held)
    {
        var definition = RecordShortcut.GetDefinition(id);
        // IsHeld takes a predicate that says whether a key is down, so passing down.Contains makes
        // exactly the listed keys down. An extra key can break a match: Ctrl+Space with left Win
        // also down is not held. Right Ctrl alone matches RightCtrl, but left Ctrl does not.
        Assert.Equal(held, definition.IsHeld(down.Contains));
        if (held)
        {
            // The paste waits for the reserved keys, so each key of the shortcut must be among them.
            Assert.Subset(new HashSet<int>(definition.ReservedVks), new HashSet<int>(down));
        }
    }
}
