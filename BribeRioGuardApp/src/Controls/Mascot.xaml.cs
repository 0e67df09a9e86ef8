/*
 * Draws a shield mascot whose face and animations follow a Mood string and an Animate flag. A mood
 * name is looked up in a static table that sets which eye and mouth shapes show, the eye and
 * antenna colours, and whether the eyes blink. ApplyMood applies that look and then calls Restart,
 * which stops every running Storyboard before starting the ones the mood needs. Each Storyboard is
 * started through Run and kept in one list, so StopAll can end all of them on unload or before the
 * next restart.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BribeRio.Guard.App.Controls;

/// <summary>
/// The shield mascot, drawn as WPF vector shapes and animated with Storyboards.
///
/// Five moods: neutral · happy · scan · warn · alert. The Storyboards run on
/// the control itself and are stopped when it is unloaded.
/// </summary>
public partial class Mascot : UserControl
{
    /// <summary>eyes · eye colour · mouth · antenna light · blinks</summary>
    private static readonly Dictionary<string, (string Eyes, string EyeFg, string Mouth, string AntFg, bool Blink)> Moods = new()
    {
        ["neutral"] = ("normal", "#5EEAD4", "smile", "#5EEAD4", true),
        ["happy"] = ("happy", "#5EEAD4", "smile", "#4ADE80", false),
        ["scan"] = ("scan", "#93C5FD", "flat", "#93C5FD", false),
        ["warn"] = ("normal", "#FCD34D", "flat", "#FCD34D", true),
        ["alert"] = ("alert", "#FCA5A5", "o", "#F87171", false),
    };

    /// <summary>
    /// Storyboards begun by Run; StopAll stops and clears them all, so this list only holds
    /// animations of the current mood.
    /// </summary>
    private readonly List<Storyboard> _running = new();

    public Mascot()
    {
        InitializeComponent();
        // ApplyMood runs first so the shapes and colours are set before Restart picks animations
        // from the same mood.
        Loaded += (_, _) => { ApplyMood(); Restart(); };
        Unloaded += (_, _) => StopAll();
    }

    /// <summary>
    /// Defaults to neutral; every change reapplies the look, and ApplyMood decides whether the
    /// named parts exist yet.
    /// </summary>
    public static readonly DependencyProperty MoodProperty =
        DependencyProperty.Register(nameof(Mood), typeof(string), typeof(Mascot),
            new PropertyMetadata("neutral", (d, _) => ((Mascot)d).ApplyMood()));

    /// <summary>neutral · happy · scan · warn · alert</summary>
    public string Mood
    {
        get => (string)GetValue(MoodProperty);
        set => SetValue(MoodProperty, value);
    }

    /// <summary>
    /// Turning this off stops all animations through Restart; turning it on starts them again if
    /// the control is loaded.
    /// </summary>
    public static readonly DependencyProperty AnimateProperty =
        DependencyProperty.Register(nameof(Animate), typeof(bool), typeof(Mascot),
            new PropertyMetadata(true, (d, _) => ((Mascot)d).Restart()));

    /// <summary>Off keeps the mascot still.</summary>
    public bool Animate
    {
        get => (bool)GetValue(AnimateProperty);
        set => SetValue(AnimateProperty, value);
    }

    private void ApplyMood()
    {
        // Skips only when the control is not loaded and the named parts are still null; once they
        // exist, the mood applies even before load.
        if (!IsLoaded && EyesNormal is null) return;
        // Null or unknown names fall back to neutral, so a mood such as "sleepy" shows the neutral
        // face.
        var m = Moods.TryGetValue(Mood ?? "neutral", out var found) ? found : Moods["neutral"];
        EyesNormal.Visibility = m.Eyes == "normal" ? Visibility.Visible : Visibility.Collapsed;
        EyesHappy.Visibility = m.Eyes == "happy" ? Visibility.Visible : Visibility.Collapsed;
        EyesScan.Visibility = m.Eyes == "scan" ? Visibility.Visible : Visibility.Collapsed;
        ScanLine.Visibility = m.Eyes == "scan" ? Visibility.Visible : Visibility.Collapsed;
        EyesAlert.Visibility = m.Eyes == "alert" ? Visibility.Visible : Visibility.Collapsed;
        // BrushConverter parses the hex text from the table into a new brush; both eyes share that
        // one brush.
        var eyeColour = (SolidColorBrush)new BrushConverter().ConvertFrom(m.EyeFg)!;
        EyeL.Fill = EyeR.Fill = eyeColour;
        MouthSmile.Visibility = m.Mouth == "smile" ? Visibility.Visible : Visibility.Collapsed;
        MouthFlat.Visibility = m.Mouth == "flat" ? Visibility.Visible : Visibility.Collapsed;
        MouthO.Visibility = m.Mouth == "o" ? Visibility.Visible : Visibility.Collapsed;
        AntennaLight.Fill = (SolidColorBrush)new BrushConverter().ConvertFrom(m.AntFg)!;
        Restart();
    }

    private void Restart()
    {
        StopAll();
        // Stays still after StopAll when unloaded, when Animate is false, or when the system
        // setting for client-area animation is off.
        if (!IsLoaded || !Animate || !SystemParameters.ClientAreaAnimation) return;
        var m = Moods.TryGetValue(Mood ?? "neutral", out var found) ? found : Moods["neutral"];

        // mascotFloat — the whole unit drifts up 4px over 2.2s, shadow breathes.
        var sine = new SineEase { EasingMode = EasingMode.EaseInOut };
        Run(Float, TranslateTransform.YProperty, new DoubleAnimation(0, -4, TimeSpan.FromSeconds(2.2))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = sine });
        Run(ShadowScale, ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.86, TimeSpan.FromSeconds(2.2))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = sine });

        // mascotBlink — squash the eyes briefly near the end of a 4.6s
        // cycle: flat at 1 for 4.2s, down to 0.1, back to 1.
        if (m.Blink)
        {
            var blink = new DoubleAnimationUsingKeyFrames
            { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(4.6) };
            blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            blink.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.2))));
            blink.KeyFrames.Add(new LinearDoubleKeyFrame(0.1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.3))));
            // Eyes reopen over 0.12s, then hold at 1 until 4.6s before the cycle repeats.
            blink.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.42))));
            Run(Blink, ScaleTransform.ScaleYProperty, blink);
        }

        // mascotScan — eyes slide left→right, the scanner line sweeps down.
        if (m.Eyes == "scan")
        {
            Run(ScanEyes, TranslateTransform.XProperty, new DoubleAnimation(-9, 9, TimeSpan.FromSeconds(0.9))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = sine });
            // Without AutoReverse the line jumps back to 0 after each 1.3s sweep down 37px.
            Run(ScanLineMove, TranslateTransform.YProperty, new DoubleAnimation(0, 37, TimeSpan.FromSeconds(1.3))
            { RepeatBehavior = RepeatBehavior.Forever });
        }

        // The antenna light pulses between full and 0.35 opacity only for the scan and alert
        // moods.
        if (m.Eyes is "scan" or "alert")
        {
            Run(AntennaLight, UIElement.OpacityProperty, new DoubleAnimation(1, 0.35, TimeSpan.FromSeconds(0.6))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        }
    }

    private void Run(DependencyObject target, DependencyProperty property, Timeline animation)
    {
        var sb = new Storyboard();
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, new PropertyPath(property));
        sb.Children.Add(animation);
        // Passing true makes the Storyboard controllable, which StopAll needs to stop it later
        // with this same control.
        sb.Begin(this, true);
        _running.Add(sb);
    }

    private void StopAll()
    {
        foreach (var sb in _running) sb.Stop(this);
        _running.Clear();
        // Sets the antenna back to fully opaque as its resting value once the animations stop.
        AntennaLight.Opacity = 1;
    }
}
