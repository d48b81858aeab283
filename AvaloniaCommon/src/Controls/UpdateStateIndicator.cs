/*
 * Shows an update's state as a 20-pixel icon that is hidden, static, spinning or flipping through
 * clock frames. Changes to State or FlipInterval both run through SetState(UpdateState), which
 * maps the enum to a new VisualState object. SetState(VisualState?) then calls Leave on the active
 * state before Enter on the next one, so a DispatcherTimer started by one state is stopped before
 * another takes over. Every state draws into the indicator's single Image and RotateTransform.
 * Detaching from the visual tree switches to the null state, which stops any running timer.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaCommon.Misc;
using RDM;

namespace AvaloniaCommon.Controls
{
    public class UpdateStateIndicator : ContentControl
    {
        /// <summary>
        /// Used both for the image's fixed size and for the control's minimum size.
        /// </summary>
        private const double IconSize = 20.0;
        
        public static readonly StyledProperty<UpdateState> StateProperty =
            AvaloniaProperty.Register<UpdateStateIndicator, UpdateState>(nameof(State));

        /// <summary>
        /// Read only when a FlipbookState is built; the default of 500 ms shows each clock frame
        /// for half a second.
        /// </summary>
        public static readonly StyledProperty<TimeSpan> FlipIntervalProperty =
            AvaloniaProperty.Register<UpdateStateIndicator, TimeSpan>(
                nameof(FlipInterval), TimeSpan.FromMilliseconds(500));

        /// <summary>
        /// Static, so the four frames are loaded once and shared by every indicator. FlipbookState
        /// shows them in array order, and frame 0 also serves as ScheduledIcon.
        /// </summary>
        private static readonly IImage[] ClockFrames =
        {
            ImageHelper.LoadFromResource(new Uri("avares://AvaloniaCommon/Assets/Icons/clock_00.svg")),
            ImageHelper.LoadFromResource(new Uri("avares://AvaloniaCommon/Assets/Icons/clock_15.svg")),
            ImageHelper.LoadFromResource(new Uri("avares://AvaloniaCommon/Assets/Icons/clock_30.svg")),
            ImageHelper.LoadFromResource(new Uri("avares://AvaloniaCommon/Assets/Icons/clock_45.svg"))
        };

        /// <summary>
        /// Icon shown when an update is queued but hasn't started yet: the first
        /// frame of the clock flipbook.
        /// </summary>
        private static readonly IImage ScheduledIcon = ClockFrames[0];
        private static readonly IImage UpdateIcon = ImageHelper.LoadFromResource(new Uri("avares://AvaloniaCommon/Assets/Icons/_Icon_Update_turning.svg"));
        private static readonly IImage SuccessIcon = ImageHelper.Get("Indicator","green");
        private static readonly IImage ErrorIcon = ImageHelper.Get("Indicator","red");

        private readonly Image image;
        private readonly RotateTransform rotation;

        /// <summary>
        /// Null before the first state is set and again after the control is detached.
        /// </summary>
        private VisualState? activeState;

        public UpdateState State
        {
            get => GetValue(StateProperty);
            set => SetValue(StateProperty, value);
        }

        public TimeSpan FlipInterval
        {
            get => GetValue(FlipIntervalProperty);
            set => SetValue(FlipIntervalProperty, value);
        }

        public UpdateStateIndicator()
        {
            rotation = new RotateTransform(0);
            image = new Image
            {
                Width = IconSize,
                Height = IconSize,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = rotation,
                RenderTransformOrigin = RelativePoint.Center
            };

            MinWidth = IconSize;
            MinHeight = IconSize;
            Content = image;

            // Subscribing delivers the current value at once, so the default State is entered
            // while the control is still being constructed.
            this.GetObservable(StateProperty).Subscribe(state => SetState(state));
            // Re-runs the enum mapping for the current State; the guard in SetState(VisualState?)
            // then decides whether the active state is replaced.
            this.GetObservable(FlipIntervalProperty).Subscribe(_ => SetState(State));
        }

        private void SetState(UpdateState state)
        {
            // Any enum value not listed here falls through to the clock flipbook.
            VisualState? next = state switch
            {
                UpdateState.NONE => new NoneState(this),
                UpdateState.SCHEDULED => new IconState(this, ScheduledIcon),
                UpdateState.ERROR => new IconState(this, ErrorIcon),
                UpdateState.UPDATING => new RotatingIconState(this, UpdateIcon),
                UpdateState.SUCCESS => new IconState(this, SuccessIcon),
                _ => new FlipbookState(this, ClockFrames, FlipInterval)
            };

            SetState(next);
        }

        private void SetState(VisualState? next)
        {
            // States of the same type count as equal unless both are IconStates with different
            // icons. For example, SCHEDULED to ERROR swaps the icon, while two RotatingIconStates
            // or two FlipbookStates compare equal, so the running one is kept.
            if (next?.GetType() == activeState?.GetType() &&
                (next as IconState)?.Icon == (activeState as IconState)?.Icon)
            {
                return;
            }

            // Leave must run before Enter; otherwise the old timer would keep ticking and
            // overwrite the Source or Angle the new state sets.
            activeState?.Leave();
            activeState = next;
            activeState?.Enter();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Passing null leaves the active state without entering another, stopping any timer
            // that would otherwise keep ticking for a detached control.
            SetState(null);
        }

        // Model of the visual states, one type per state. SetState leaves the active
        // state and enters the new one.

        internal abstract class VisualState
        {
            protected readonly UpdateStateIndicator Indicator;

            protected VisualState(UpdateStateIndicator indicator) => Indicator = indicator;

            /// Applies this state's visuals.
            public abstract void Enter();

            /// Stops anything Enter() started (a timer); harmless for the rest.
            public abstract void Leave();
        }

        internal sealed class NoneState : VisualState
        {
            public NoneState(UpdateStateIndicator indicator) : base(indicator) { }

            public override void Enter()
            {
                Indicator.image.Source = null;
                // Setting Opacity to 0 hides the icon, and the explicit Width and Height keep the
                // image's slot in the layout.
                Indicator.image.Opacity = 0;
            }

            public override void Leave() { }
        }

        /// <summary>
        /// A single static icon, switched in instantly with no animation.
        /// </summary>
        internal sealed class IconState : VisualState
        {
            private readonly IImage icon;

            public IconState(UpdateStateIndicator indicator, IImage icon) : base(indicator)
                => this.icon = icon;

            /// <summary>
            /// Exposed so SetState can tell two IconStates apart by their image.
            /// </summary>
            public IImage Icon => icon;

            public override void Enter()
            {
                Indicator.image.Source = icon;
                Indicator.image.Opacity = 1;
                // Resets the angle so the static icon is drawn upright.
                Indicator.rotation.Angle = 0;
            }

            public override void Leave() { }
        }

        /// <summary>A single icon spun continuously around its centre.</summary>
        internal sealed class RotatingIconState : VisualState
        {
            private readonly IImage icon;
            private DispatcherTimer? timer;

            public RotatingIconState(UpdateStateIndicator indicator, IImage icon) : base(indicator)
                => this.icon = icon;

            public override void Enter()
            {
                Indicator.image.Source = icon;
                Indicator.image.Opacity = 1;

                // A 16 ms interval gives about 60 ticks a second. At 4 degrees per tick a full
                // turn takes 90 ticks, which is roughly 1.44 s.
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                timer.Tick += (_, _) =>
                {
                    // The modulo keeps the angle in the range 0 to 359. For example, 356 + 4 = 360
                    // wraps to 0.
                    Indicator.rotation.Angle = (Indicator.rotation.Angle + 4) % 360;
                };
                timer.Start();
            }

            public override void Leave()
            {
                timer?.Stop();
                timer = null;
                // Resets the angle so the next state's icon is not left tilted.
                Indicator.rotation.Angle = 0;
            }
        }

        /// <summary>Cycles through a set of frames at a fixed interval.</summary>
        internal sealed class FlipbookState : VisualState
        {
            private readonly IImage[] frames;
            private readonly TimeSpan interval;
            private DispatcherTimer? timer;
            private int frameIndex;

            public FlipbookState(UpdateStateIndicator indicator, IImage[] frames, TimeSpan interval)
                : base(indicator)
            {
                this.frames = frames;
                this.interval = interval;
            }

            public override void Enter()
            {
                // Each Enter restarts the cycle at the first frame.
                frameIndex = 0;
                Indicator.image.Source = frames[0];
                Indicator.image.Opacity = 1;

                timer = new DispatcherTimer { Interval = interval };
                timer.Tick += (_, _) =>
                {
                    // Wraps around the frame array. With four frames, index 3 advances to 0, so
                    // the default 500 ms interval completes a full cycle every 2 s.
                    frameIndex = (frameIndex + 1) % frames.Length;
                    Indicator.image.Source = frames[frameIndex];
                };
                timer.Start();
            }

            public override void Leave()
            {
                timer?.Stop();
                // The current frame is left in place; the next state's Enter replaces the Source.
                timer = null;
            }
        }
    }
}
