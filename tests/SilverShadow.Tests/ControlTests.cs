/*
 * Unit tests for three custom controls, each built on its own without a parent window. Mouse and
 * wheel input is fed straight to their protected handlers through Raise, and the events each
 * control raises are collected in a list.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class ControlTests
{
    internal static void Raise(Control c, string method, object args)
    {
        // The lookup is on Control, so only handlers it declares are found. Invoke still
        // dispatches to the control's override.
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new[] { args });
    }

    [Fact]
    public void RigLevelDragRaisesOneUserChangeWithTheLevelUnderTheMouse()
    {
        var level = new RigLevelControl { Caption = "PWR" };
        level.SetBounds(0, 0, 300, 34);
        var raised = new List<int>();
        level.ValueChangedByUser += (s, raw) => raised.Add(raw);
        // A value set in code raises no user event.
        level.RawValue = 40;
        Assert.Empty(raised);

        // The press at x=70 is followed by a drag to x=400, past the 300-pixel width. Only one
        // event arrives, with the clamped top value 255.
        Raise(level, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 70, 17, 0));
        Raise(level, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 150, 17, 0));
        Raise(level, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 400, 17, 0));
        Raise(level, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 400, 17, 0));

        Assert.Equal(new[] { 255 }, raised);
        Assert.Equal(255, level.RawValue);
    }

    [Fact]
    public void VfoKnobStepsOncePerWheelNotchAndKeepsTheWheel()
    {
        var knob = new VfoTuneKnob();
        var steps = new List<int>();
        knob.StepRequested += d => steps.Add(d);
        var up = new HandledMouseEventArgs(MouseButtons.None, 0, 5, 5, 240);
        // A delta of 240 is two notches of 120 and gives two +1 steps.
        Raise(knob, "OnMouseWheel", up);
        // The two deltas of -60 add up to one notch and give a single -1 step, so partial notches
        // are accumulated.
        Raise(knob, "OnMouseWheel", new HandledMouseEventArgs(MouseButtons.None, 0, 5, 5, -60));
        Raise(knob, "OnMouseWheel", new HandledMouseEventArgs(MouseButtons.None, 0, 5, 5, -60));
        Assert.Equal(new[] { 1, 1, -1 }, steps);
        Assert.True(up.Handled);
    }

    [Fact]
    public void VoiceValueStepsWithinItsRangeAndOnlyUserStepsAreReported()
    {
        var value = new VoiceValueControl { Caption = "BASS", Minimum = -5, Maximum = 5 };
        value.SetBounds(0, 0, 356, 42);
        var raised = new List<int>();
        value.ValueChangedByUser += (s, v) => raised.Add(v);
        // Out-of-range values set in code are clamped to Maximum without being reported.
        value.Value = 9;
        Assert.Equal(5, value.Value);
        // A press near the right edge while at the maximum reports nothing. The press at x=210
        // then reports the single step down to 4.
        Raise(value, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 354, 20, 0));
        Raise(value, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 210, 20, 0));
        Assert.Equal(new[] { 4 }, raised);
    }
}
