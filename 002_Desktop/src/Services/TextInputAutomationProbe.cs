/*
 * Decides whether the focused UI Automation element, or one of its two nearest ancestors in the
 * raw tree, accepts typed text. Every Automation call is guarded, so any failure counts as not
 * editable rather than throwing. The element must be enabled and keyboard-focusable. Edit and
 * Document controls pass unless ValuePattern reports read-only. A ComboBox needs a writable
 * ValuePattern. Any other type passes with a writable ValuePattern or with a TextPattern that is
 * not read-only.
 */
using System.Windows.Automation;

namespace Desktop.Services;

/// <summary>
/// Decides through UI Automation whether the focused element is a text-input target.
/// </summary>
internal static class TextInputAutomationProbe
{
    /// <summary>
    /// Two levels means the element, its parent and its grandparent, so at most three elements are
    /// checked.
    /// </summary>
    private const int MaxWalkUpLevels = 2;

    public static bool IsEditableTextTarget(nint focusHwnd)
    {
        try
        {
            var element = ResolveElement(focusHwnd);
            if (element == null)
                return false;

            return IsEditableElement(element, MaxWalkUpLevels);
        }
        catch
        {
            return false;
        }
    }

    private static AutomationElement? ResolveElement(nint focusHwnd)
    {
        try
        {
            // The global focused element is preferred. The handle is used only when that lookup
            // returns null or throws.
            var focused = AutomationElement.FocusedElement;
            if (focused != null)
                return focused;
        }
        catch
        {
            // Fall back to the captured focus handle.
        }

        // A zero handle leaves no fallback, so the probe reports not editable.
        if (focusHwnd == nint.Zero)
            return null;

        try
        {
            return AutomationElement.FromHandle(focusHwnd);
        }
        catch
        {
            return null;
        }
    }

    private static bool IsEditableElement(AutomationElement element, int walkUpRemaining)
    {
        while (true)
        {
            if (TryClassifyAsEditable(element))
                return true;

            if (walkUpRemaining <= 0)
                break;

            walkUpRemaining--;

            try
            {
                // The raw view is used so that ancestors the control or content views would filter
                // out are still checked.
                var parent = TreeWalker.RawViewWalker.GetParent(element);
                if (parent == null)
                    break;
                element = parent;
            }
            catch
            {
                break;
            }
        }

        return false;
    }

    private static bool TryClassifyAsEditable(AutomationElement element)
    {
        if (!IsEnabledAndFocusable(element))
            return false;

        ControlType controlType;
        try
        {
            controlType = element.Current.ControlType;
        }
        catch
        {
            return false;
        }

        // An Edit or Document without a ValuePattern counts as editable, because IsReadOnlyValue
        // returns false when the pattern is missing.
        if (controlType == ControlType.Edit || controlType == ControlType.Document)
            return !IsReadOnlyValue(element);

        // A ComboBox without a writable value, such as a pure drop-down list, is rejected here
        // rather than falling through to the TextPattern check.
        if (controlType == ControlType.ComboBox)
            return SupportsEditableValue(element);

        return SupportsEditableValue(element) || SupportsTextPattern(element);
    }

    private static bool IsEnabledAndFocusable(AutomationElement element)
    {
        try
        {
            if (!element.Current.IsEnabled)
                return false;

            return element.Current.IsKeyboardFocusable;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsReadOnlyValue(AutomationElement element)
    {
        // A missing pattern means not read-only, while an error reading it below counts as
        // read-only.
        if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
            || pattern is not ValuePattern valuePattern)
        {
            return false;
        }

        try
        {
            return valuePattern.Current.IsReadOnly;
        }
        catch
        {
            return true;
        }
    }

    private static bool SupportsEditableValue(AutomationElement element)
    {
        if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
            || pattern is not ValuePattern valuePattern)
        {
            return false;
        }

        try
        {
            return !valuePattern.Current.IsReadOnly;
        }
        catch
        {
            return false;
        }
    }

    private static bool SupportsTextPattern(AutomationElement element)
    {
        if (!element.TryGetCurrentPattern(TextPattern.Pattern, out _))
            return false;

        // A TextPattern alone does not prove the element is writable, so it is rejected only when
        // a ValuePattern says read-only.
        return !IsReadOnlyValue(element);
    }
}
