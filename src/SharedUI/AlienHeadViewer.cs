/*
 * Shows an alien race's animated head: a still base image when idle, or frames decoded one at a
 * time from a video clip, with a sound effect at the start of some clips. A one-shot 50 ms timer
 * drives everything. While a clip plays, each tick decodes and shows the next frame, and when the
 * clip ends the completion event fires and any queued animation starts. While idle, ticks add up
 * time and start a breathing clip or a randomly chosen bored clip once their random delays pass.
 * Setting Player or Race chooses the folder, file prefix and sounds, and loads the base image.
 */
using System;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;

using SlimDX.Multimedia;
using SlimDX.DirectSound;

using static Armada2526.Campaign.Trade;
using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.Sound;

namespace Armada2526.SharedUI
{
    class AlienHeadViewer : UserControl, IAutoToolTip
    {
        public enum Animations
        {
            None, Greet, Angry, VeryAngry, Bored1, Bored2, Bored3,
            Happy, Normal, Select, Breathe, Give, Sad, Win, Num,
        };


        //  -------
        //  Data
        //  -------

        protected System.Timers.Timer ticker = new System.Timers.Timer();

        private string animationDir = "";
        private string animationPrefix = "";
        private int[] framesPerAnimation = new int[(int)AlienHeadViewer.Animations.Num];
        private Player _player;
        private AlienHeadViewer.Animations _nextAnimation;
        private bool _blanked;
        private bool disposed;
        private Bitmap baseFrame;
        private Bitmap currentFrame;
        private Bitmap nextFrame;
        private string baseFileName;
        private int frameNumber;
        private float dpX;
        private float dpY;
        /// <summary>
        /// Seconds spent idle since the last clip ended; each idle tick adds the timer interval,
        /// and it is reset to 0 when a clip finishes.
        /// </summary>
        private double timeSinceLastAnim;
        /// <summary>
        /// Seconds of idle time before a bored clip starts; whenever a breathing clip starts, the
        /// idle time already spent is subtracted, so breaths do not restart the bored countdown.
        /// </summary>
        private float timeToNextBored;
        /// <summary>
        /// The last bored clip chosen, used so the same one is not played twice in a row.
        /// </summary>
        private Animations lastBored;
        private float timeToNextBreathe;

        //  ----------
        //  For Video
        //  ----------
        private IntPtr videoHandle;
        private Video.VideoDecoder.TheoraInfo info;
        /// <summary>
        /// Unmanaged RGB buffer that each decoded frame is converted into; it is allocated on first
        /// use at 3 bytes per pixel and kept for later clips.
        /// </summary>
        private IntPtr frameRGBBuffer;

        private Race.SoundSet sounds;
        private AnimFinishedDelegate animationCompleted;

        
        //  ------------
        //  Constructors
        //  ------------
        
        public AlienHeadViewer()
        { 
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.Opaque, true);
            SetStyle(ControlStyles.UserPaint, true);
            UpdateStyles();


            // Now set up the timer.
            ticker.Interval = 50.0;
            // Raising Elapsed on the thread that owns the control lets the handler swap bitmaps
            // and call Refresh without cross-thread errors.
            ticker.SynchronizingObject = this;
            ticker.Elapsed += new ElapsedEventHandler(ticker_Elapsed);
            // With AutoReset off each tick fires once; ticker_Elapsed restarts the timer at its
            // end while the control is visible, so ticks never overlap.
            ticker.AutoReset = false;

            dpX = Armada.imageManager.dpX;
            dpY = Armada.imageManager.dpY;

            PlayBoredAnims = true;
            // Must be set before SetTimeToNextBored below, which adds it to the first delay.
            TimeBeforeFirstBored = 7.0f;
            SetTimeToNextBored( AlienHeadViewer.Animations.None);            
            SetTimeToNextBreathe();

            for (int i = 0; i < (int)Animations.Num; i++)
            {
                framesPerAnimation[i] = -1;
            }

            ticker.Start();
        }


        public delegate void AnimFinishedDelegate(Animations x);
        public event AnimFinishedDelegate AnimationCompleted
        {
            add { animationCompleted += value; }
            remove { animationCompleted -= value; }
        }


        //  -----------------------
        //  Public Methods and Attributes
        //  -----------------------
        public Player Player
        {
            get
            {
                return _player;
            }            
            set
            {
                // The value must not be null, because its Race is read straight away; assigning
                // the same player again does nothing.
                if (value != _player)
                {
                    _player = value;

                    animationDir = _player.Race.AnimationFolder;
                    animationPrefix = _player.Race.AnimationPrefix;
                    sounds = _player.Race.Sounds;

                    // Ends any clip in progress, raising AnimationCompleted for it and starting a
                    // queued clip if one is set, then restarts the bored delay, including
                    // TimeBeforeFirstBored.
                    AnimationFinished();
                    SetTimeToNextBored(AlienHeadViewer.Animations.None);                    
                    LoadBaseFrame();

                    this.Invalidate();
                }
            }
        }
        public Armada2526.CoreTypes.Race Race
        {
            set
            {
                // Unlike Player, this leaves any running clip and the idle timing alone and only
                // switches the assets used for later clips and the base image.
                animationDir = value.AnimationFolder;
                animationPrefix = value.AnimationPrefix;
                sounds = value.Sounds;

                LoadBaseFrame();

                this.Invalidate();
            }
        }
        public Size PreferredSize //     NB: not an override
        {
            get
            {
                return new System.Drawing.Size(320, 240);
            }
        }
        public Animations CurrentAnimation { get; private set; }

        public AlienHeadViewer.Animations NextAnimation 
        { 
            get { return _nextAnimation; }
            set
            {
                // When nothing is playing, a value other than None starts at once and is not
                // stored; otherwise it waits until AnimationFinished picks it up when the current
                // clip ends.
                if (CurrentAnimation == AlienHeadViewer.Animations.None && value !=Animations.None )
                {
                    StartAnimation(value);
                }
                else
                {
                    _nextAnimation = value;
                }
            }
        }
        public bool PlayBoredAnims {get; set;} 
        public float TimeBeforeFirstBored { get; set;}
        public float PercentDone
        {
            get
            {
                if (CurrentAnimation == AlienHeadViewer.Animations.None)
                    return 100.0f;

                // Avoids dividing by zero when the frame count is not known.
                if (NumFrames <= 0)
                    return 0.0f;

                return (100 * frameNumber) / NumFrames;
            }
        }
        public int NumFrames { get; private set; }
        public bool Blanked
        {
            get { return _blanked; }
            set
            {
                if (value != _blanked)
                {
                    _blanked = value;
                    this.Invalidate();
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {   
            // Order of precedence: blanked draws black, then the current video frame, then the
            // base image, then black if no base image was loaded.
            if (Blanked)
            {
                e.Graphics.FillRectangle(Brushes.Black, this.ClientRectangle);
                return;
            }

            if (currentFrame == null)
            {
                if (baseFrame == null)
                {
                    e.Graphics.FillRectangle(System.Drawing.Brushes.Black, this.ClientRectangle);
                    return;
                }

                e.Graphics.DrawImage(baseFrame, this.ClientRectangle);
                return;
            }

            e.Graphics.DrawImage(currentFrame, this.ClientRectangle);
        }
        
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Hiding the control stops the timer, which halts both playback and idle timing;
            // showing it resumes both.
            if (this.Visible)
            {
                ticker.Start();
            }
            else
            {
                ticker.Stop();
            }
        }
        
        protected override void Dispose(bool disposing)
        { 
            if (disposed)
                return;

            ticker.Stop();

            if (disposing)
            {
                ticker.Dispose();
            }

            // The native stream and the frame buffer are released whether or not disposing is
            // true, because they are unmanaged; the disposed flag stops a second call from closing
            // them again.
            if (videoHandle.ToInt64() != 0)
            {
                Video.VideoDecoder.CloseVideoStream(videoHandle);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(frameRGBBuffer);
            }

            base.Dispose(disposing);
            disposed = true;
        }
        

        //  -----------------
        //  Private Methods
        //  -----------------
        
        protected bool GetNextFrame()
        {            
            // A non-zero result means a frame was read. It is converted into the shared buffer and
            // wrapped in a Bitmap with a stride of 3 bytes per pixel, so a clip 320 pixels wide
            // gives 960 bytes per row.
            if (Video.VideoDecoder.ReadNextFrame(videoHandle) != 0)
            {
                Video.VideoDecoder.ConvertFrameToRGB888(videoHandle, frameRGBBuffer);
                nextFrame = new Bitmap((int)info.width, (int)info.height, (int)info.width * 3, System.Drawing.Imaging.PixelFormat.Format24bppRgb, frameRGBBuffer);
                nextFrame.SetResolution(dpX, dpY);
            }
            else
            {
                // At the end of the stream the frame is dropped, and returning false tells the
                // caller the clip is over.
                currentFrame = null;
                return false;
            }

            return true;
        }

        protected void AnimationFinished()
        {
            // The event reports the clip that just ended, before CurrentAnimation is reset.
            if (animationCompleted != null)
                animationCompleted(CurrentAnimation);

            CurrentAnimation = AlienHeadViewer.Animations.None;
            NumFrames = 0;
            if (videoHandle.ToInt64() != 0)
            {                
                Video.VideoDecoder.CloseVideoStream(videoHandle);
                // Zeroing the handle marks that no stream is open, which Dispose and this method
                // check.
                videoHandle = new IntPtr(0);
            }

            if (NextAnimation != Animations.None)
            {
                // The queued clip starts at once, and the old clip's last frame stays on screen
                // until the new clip's first frame arrives. Clearing NextAnimation afterwards goes
                // through the setter's store branch and stores None.
                StartAnimation(NextAnimation);
                NextAnimation = Animations.None;
            }
            else
            {                
                currentFrame = null;
                this.Refresh();
            }
        }

        protected void StartAnimation(AlienHeadViewer.Animations anim)
        {                        
            // The path is built from the folder, the Media avi subfolder, the prefix, a dash, the
            // clip name and .mpg; prefix Zz with Greet, for example, gives folder\Media
            // avi\Zz-Greet.mpg.
            String filePath = animationDir + '\\' + @"Media avi" + '\\';
            baseFileName = animationPrefix + "-";
            String filename = filePath + baseFileName;            
            String sfx = null;
            switch (anim)
			{
                case Animations.Greet:
                    filename += "Greet";
                    sfx = sounds.Accept;
                    break;
		        case Animations.Angry:
                    filename += "Angry";
                    sfx = sounds.Reject;
                    break;
		        case Animations.VeryAngry:
                    filename += "Very Angry";
                    sfx = sounds.Angry;
                    break;
		        case Animations.Bored1:
                    filename += "Bore01";
                    break;
		        case Animations.Bored2:
                    filename += "Bore02";
                    break;
		        case Animations.Bored3:
                    filename += "Bore03";
                    break;
		        case Animations.Happy:
                    filename += "Happy";
                    sfx = sounds.Accept;
                    break;
		        case Animations.Normal:
                    filename += "Normal";
                    break;
		        case Animations.Select:
                    filename += "Select";
                    sfx = sounds.Accept;
                    break;
		        case Animations.Breathe:
                    filename += "Breathe";
                    break;
		        // Give reuses the Greet clip but plays the talk sound.
		        case Animations.Give:
                    filename += "Greet";
                    sfx = sounds.Talk;
                    break;
		        case Animations.Sad:
                    filename += "Sad";
                    sfx = sounds.Reject;
                    break;
		        case Animations.Win:
                    filename += "Win";
                    sfx = sounds.Accept;
                    break;
                default:
                    break;
            }
            filename += ".mpg";

            NumFrames = 0;
            
            //  Test if it exists
            bool exists = System.IO.File.Exists(filename);
            // A missing file or a failed open returns before CurrentAnimation is set and before
            // any sound plays.
            if (!exists)
                return;            
            
            videoHandle = Video.VideoDecoder.OpenVideoStream(filename);
            if (videoHandle.ToInt64() == 0)
                return;

            IntPtr sizePtr = Video.VideoDecoder.GetTheoraInfo(videoHandle);
            info = (Video.VideoDecoder.TheoraInfo)System.Runtime.InteropServices.Marshal.PtrToStructure(sizePtr, typeof(Video.VideoDecoder.TheoraInfo));

            // Sized from the first clip opened at width × height × 3 bytes; a 320 × 240 clip, for
            // example, gives 230400 bytes.
            if (frameRGBBuffer.ToInt32() == 0)
                frameRGBBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)(info.width * info.height) * 3);

            CurrentAnimation = anim;
            frameNumber = 0;            

            // Restarts the timer in case it had stopped, so the first frame is decoded on the next
            // tick.
            ticker.Start();

            if (sfx != null)
                Sound.Sound2D.PlaySFX(sfx);
        }

        protected void LoadBaseFrame()
        {
            try
            {
                String filePath = System.IO.Path.Combine(animationDir, @"base.jpg");
                // A missing or unreadable base image leaves baseFrame null, so OnPaint draws black
                // instead.
                baseFrame = new Bitmap(filePath);
                baseFrame.SetResolution(dpX, dpY);
            }
            catch
            {
                baseFrame = null;
            }
        }


        private void SetTimeToNextBored(AlienHeadViewer.Animations lastAnim)
        {
            // The delay is 2 to 7 seconds, plus TimeBeforeFirstBored unless the last clip was a
            // bored or breathing clip; with the default of 7, that gives 9 to 14 seconds after a
            // greeting or when a new player is set.
            timeToNextBored = 2.0f + (float)(Armada.GraphicsRandom.NextDouble() * 5.0);
            if(lastAnim != AlienHeadViewer.Animations.Bored1 && 
                lastAnim  != AlienHeadViewer.Animations.Bored2 && 
                lastAnim != AlienHeadViewer.Animations.Bored3 &&
                lastAnim != AlienHeadViewer.Animations.Breathe)
            {
                timeToNextBored += TimeBeforeFirstBored;
            }
        }


        private void SetTimeToNextBreathe()
        {
            // Breaths come after 1 to 4 seconds of idle time.
            timeToNextBreathe = 1.0f + (float)(Armada.GraphicsRandom.NextDouble() * 3.0);
        } 

        private int CountFrames()
        {
            return 1;
        }


        //  ----------------
        //  Private Methods
        //  ----------------

        void ticker_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!Blanked)
            {
                if (CurrentAnimation != AlienHeadViewer.Animations.None)
                {
                    AlienHeadViewer.Animations lastAnim = CurrentAnimation;

                    bool lastFrame = GetNextFrame();

                    // False means the stream ran out: the clip is finished, and the idle delay
                    // that matches the clip just played is renewed.
                    if (!lastFrame)
                    {
                        AnimationFinished();
                        if (lastAnim == AlienHeadViewer.Animations.Breathe)
                            SetTimeToNextBreathe();
                        else
                            SetTimeToNextBored(lastAnim);
                        // Idle time counts from the end of each clip, so the length of a clip
                        // never counts toward either delay.
                        timeSinceLastAnim = 0;
                    }
                    else
                    {
                        ++frameNumber;

                        currentFrame = nextFrame;
                        nextFrame = null;

                        this.Refresh();
                    }
                }
                else
                {
                    if (!Visible)
                    {
                        ticker.Stop();
                        return;
                    }

                    // Each idle tick adds the interval in seconds; 50 ms adds 0.05.
                    timeSinceLastAnim += ticker.Interval / 1000.0;

                    // When both delays have passed, the bored clip takes priority over breathing;
                    // if PlayBoredAnims is false, only breathing is checked.
                    if (timeSinceLastAnim >= timeToNextBored && PlayBoredAnims)
                    {
                        // Picks one of three clips; if it repeats the last one, it moves on to the
                        // next in the cycle 1, 2, 3, 1, so rolling Bored2 after Bored2 plays
                        // Bored3.
                        int i = Armada.GraphicsRandom.Next(3);
                        AlienHeadViewer.Animations anim = (i == 0 ? Animations.Bored1 : (i == 1 ? Animations.Bored2 : Animations.Bored3));

                        if (anim == lastBored)
                        {
                            if (anim == Animations.Bored1) anim = Animations.Bored2;
                            else if (anim == Animations.Bored2) anim = Animations.Bored3;
                            else if (anim == Animations.Bored3) anim = Animations.Bored1;
                        }

                        lastBored = anim;

                        StartAnimation(anim);
                    }
                    else if (timeSinceLastAnim >= timeToNextBreathe)
                    {
                        StartAnimation(Animations.Breathe);
                        // Subtracting the idle time so far keeps the bored countdown running
                        // across breaths: a 10 second delay with a breath at 2.5 seconds leaves
                        // 7.5, and idle time restarts from 0 when the breath ends.
                        timeToNextBored -= (float)timeSinceLastAnim;
                    }
                }
            }


            // Re-arms the one-shot timer; while the control is hidden the timer stays stopped
            // until OnVisibleChanged starts it again.
            if (Visible)
            {
                ticker.Start();
            }
        }



        public string ToolTipText
        {
            get;
            set;
        }
    }
}
