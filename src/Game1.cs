/*
 * Runs an interactive fluid-painting game on XNA. A worker thread steps a Fluid grid without
 * pause, while Update turns mouse drags into velocity and ink impulses and handles on-screen touch
 * buttons, a settings overlay and a trial buy screen. Draw copies the grid's ink into a small
 * texture and stretches it over the screen, with shifted copies for a glow. The fluid field is
 * shared between the two threads, so swapping in a new grid switches the worker to it. Mode flags
 * (ShowBuy, ISEmailSending, OverlayAlpha) decide which input is accepted, and FPSCounter writes a
 * per-second frame count into the window title.
 */
using System;


using System.Linq;


using System.Threading;

using System.Reflection;

using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Audio;

using Microsoft.Xna.Framework.Content;

using Microsoft.Xna.Framework.GamerServices;

using Microsoft.Xna.Framework.Graphics;

using Microsoft.Xna.Framework.Input;

using Microsoft.Xna.Framework.Input.Touch;

using Microsoft.Xna.Framework.Media;

using com.mtiks.winmobile;

using Microsoft.Phone.Tasks;



namespace Fluids

{
    /// <summary>
    /// Counts Draw calls, and each time more than a second of game time has built up in Update,
    /// publishes that count as the frame rate; Draw writes Text to the window title on every frame.
    /// </summary>
    public class FPSCounter : DrawableGameComponent
    {

        // the framerate
        public float FrameRate { get { return this.frameRate; } }
        /// <summary>
        /// Example: with the name "Fluid simulation" and a rate of 58, Text is "Fluid simulation
        /// 58fps"; the one-argument constructor leaves the name empty, so only the spaces and the
        /// rate appear.
        /// </summary>
        public string Text { get { return this.gameName + "   " + this.frameRate.ToString() + "fps"; } }

        private Game game;
        /// <summary>
        /// frameCounter counts draws in the current one-second window; frameRate holds the last
        /// finished count and stays 0 until the first window closes.
        /// </summary>
        private int frameRate = 0, frameCounter = 0;
        private string gameName;
        private TimeSpan elapsedTime = TimeSpan.Zero;
        // Constructor
        public FPSCounter(Game game)
        : base(game)
        {
            this.game = game;
            gameName = "";
        }

        public FPSCounter(Game game, string name)
            : base(game)
        {
            this.game = game;
            gameName = name;
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        // Update override
        public override void Update(GameTime gameTime)
        {
            this.elapsedTime += gameTime.ElapsedGameTime;

            // Subtracting one second instead of zeroing keeps the remainder, so 1.03 s carries
            // 0.03 s into the next window and the windows do not drift.
            if (this.elapsedTime > TimeSpan.FromSeconds(1))
            {
                this.elapsedTime -= TimeSpan.FromSeconds(1);
                this.frameRate = this.frameCounter;
                this.frameCounter = 0;
            }
        }


        // Draw override
        public override void Draw(GameTime gameTime)
        {
            // The count rises per drawn frame, not per update, so the figure reports drawing
            // speed.
            this.frameCounter++;

            this.game.Window.Title = Text;
        }

    }

    /// <summary>

    /// This is the main type for your game

    /// </summary>

    public class Game1 : Microsoft.Xna.Framework.Game

    {

        GraphicsDeviceManager graphics;

        SpriteBatch spriteBatch;

        /// <summary>
        /// Added to Components in Initialize, so its Update and Draw run through base.Update and
        /// base.Draw.
        /// </summary>
        FPSCounter fps;


        KeyboardState previousState;

        GamePadState previousPadState;


        QuadRenderComponent quad;

        BasicEffect coloredEffect;

        Texture2D texInk;

        Texture2D Icons;

        Texture2D IconOver;

        Texture2D Overlay;

        Texture2D Selection;

        Texture2D BuyMe;

        Texture2D Cross;



        /// <summary>
        /// The worker thread reads this field on every step, so assigning a new Fluid here moves
        /// the simulation to that grid.
        /// </summary>
        Fluid fluid;


        /// <summary>
        /// Selected tool: 0 red, 1 green, 2 blue, 3 yellow, 4 magenta, 6 eraser, 7 push. Any value
        /// except 6 or 7 paints ink with currentColor.
        /// </summary>
        int Colour = 0;

        /// <summary>
        /// Seconds of play allowed in trial mode before the buy screen appears.
        /// </summary>
        int MaxTrialTime = 60;

        /// <summary>
        /// Ranges 1 to 5 and selects grid sides 20, 30, 40, 50 or 60; the starting value 3 matches
        /// the sideSize of 40 set in Initialize.
        /// </summary>
        int Quality = 3;

        /// <summary>
        /// Top-left of the first quality button; both the touch test and the highlight in Draw
        /// build their rectangles from these values.
        /// </summary>
        int qualityButtonsX = 125;

        int qualityButtonsY = 266;

        /// <summary>
        /// Top-left of the 64x64 glow toggle; Draw puts the Cross sprite here while Alternate is
        /// on.
        /// </summary>
        int glowButtonX = 429;

        int glowButtonY = 127;


        private Thread fluidUpdateThread;

        /// <summary>
        /// Cells per side of the grid; texInk has this size and inkColors holds sideSize squared
        /// entries.
        /// </summary>
        private int sideSize;

        /// <summary>
        /// Set by Dispose to end the worker loop in UpdateFluid.
        /// </summary>
        private bool shuttingDown = false;


        /// <summary>
        /// Pointer positions in screen pixels. prevPos is copied from currentPos at the end of each
        /// Update, so their difference is the drag movement makeImpulse turns into velocity.
        /// </summary>
        private Vector2 currentPos, prevPos;

        /// <summary>
        /// RGBA ink colour; makeImpulse scales it and adds all four channels to the ink field.
        /// </summary>
        private Vector4 currentColor;

        SpriteFont Font;

        Vector2 FontPosition;

        /// <summary>
        /// currentTex is switched to paintTex when painting and to fingerTex for the push and
        /// eraser tools.
        /// </summary>
        private Texture2D paintTex, fingerTex, currentTex;

        int screenWidth, screenHeight;


        /// <summary>
        /// Seconds of play, added every Update; it drives the trial countdown and the buy screen.
        /// </summary>
        float Time;

        /// <summary>
        /// Set by OnActivated so the next Update reads Guide.IsTrialMode again.
        /// </summary>
        bool checkMode;

        bool IsTrialMode;

        /// <summary>
        /// Collects elapsed seconds; each time it passes one second, Update sleeps the thread for 1
        /// ms.
        /// </summary>
        float SleepTimer;

        /// <summary>
        /// Mouse button state from the previous and current Update. Painting needs both Pressed,
        /// and the toggle buttons need the old one Released.
        /// </summary>
        ButtonState leftStateOld, leftState;

        /// <summary>
        /// Cooldown in seconds. It falls by the frame time each Update, and a toggle sets it to
        /// 0.2, so a toggle fires at most once per 0.2 s.
        /// </summary>
        float buttonPressed;


        public Game1()

            : base()

        {

            // The 600x360 back buffer set below is also stored in screenWidth and screenHeight,
            // which Update uses to map pointer pixels to grid cells and Draw uses to stretch the
            // ink. With the fixed time step and vsync both off, Update and Draw run as often as
            // the device allows.
            graphics = new GraphicsDeviceManager(this);

            Content.RootDirectory = "Content";

            graphics.PreferMultiSampling = false;

            IsFixedTimeStep = false;

            graphics.SynchronizeWithVerticalRetrace = false;
            graphics.PreferredBackBufferWidth = screenWidth = 600;

            graphics.PreferredBackBufferHeight = screenHeight = 360;

            shuttingDown = false;

        }


        /// <summary>

        /// Allows the game to perform any initialization it needs to before starting to run.

        /// This is where it can query for any required services and load any non-graphic

        /// related content.  Calling base.Initialize will enumerate through any components

        /// and initialize them as well.

        /// </summary>

        protected override void Initialize()

        {

            // 40 cells per side corresponds to the default Quality of 3.
            sideSize = 40;

            currentPos = new Vector2(100);

            prevPos = new Vector2(0);
            fps = new FPSCounter(this, "Fluid simulation");

            this.Components.Add(fps);


            quad = new QuadRenderComponent(this);

            Components.Add(quad);
            graphics.IsFullScreen = true;

            // The grid and inkColors must exist before the thread starts, because UpdateFluid
            // steps fluid right away and Draw indexes inkColors.
            fluid = new Fluid(this);

            fluid.Init(sideSize, sideSize);
            inkColors = new Color[sideSize * sideSize];
            InitFluid(fluid);

            // The thread runs UpdateFluid until Dispose sets shuttingDown; its pace is not tied to
            // the frame rate.
            fluidUpdateThread = new Thread(new ThreadStart(UpdateFluid));

            fluidUpdateThread.Start();



            currentColor = new Vector4(1f, 0f, 0f, 1f);



            this.Time = 0f;



            // base.Initialize initialises the components and then calls LoadContent, where texInk
            // is created.
            base.Initialize();


            IsTrialMode = Guide.IsTrialMode;

        }

        /// <summary>
        /// Runs when the game becomes active again. It hides the buy screen and ends the email
        /// pause, and checkMode makes the next Update read the trial status again, so a changed
        /// licence unlocks the buttons.
        /// </summary>
        protected override void OnActivated(Object sender, System.EventArgs args)
        {
            IsTrialMode = Guide.IsTrialMode;
            ShowBuy = false;
            checkMode = true;
            ISEmailSending = false;
            base.OnActivated(sender, args);
        }


        /// <summary>

        /// LoadContent will be called once per game and is the place to load

        /// all of your content.

        /// </summary>

        protected override void LoadContent()

        {

            spriteBatch = new SpriteBatch(GraphicsDevice);



            coloredEffect = new BasicEffect(GraphicsDevice);

            paintTex = Content.Load<Texture2D>("Textures/cubo");

            fingerTex = Content.Load<Texture2D>("Textures/dedo");

            Icons = Content.Load<Texture2D>("Icons");

            IconOver = Content.Load<Texture2D>("IconOver");

            Overlay = Content.Load<Texture2D>("Overlay");

            Selection = Content.Load<Texture2D>("Selection");

            Cross = Content.Load<Texture2D>("Cross");

            BuyMe = Content.Load<Texture2D>("Sell");

            // Created at the grid size in SurfaceFormat.Color so that texInk.SetData in Draw can
            // take the Color[] buffer directly.
            texInk = new Texture2D(graphics.GraphicsDevice, sideSize, sideSize, false, SurfaceFormat.Color);

            graphics.PreferredBackBufferFormat = SurfaceFormat.Color;


            currentTex = paintTex;



            Font = Content.Load<SpriteFont>("Fuente");

            // Horizontal centre of the back buffer (300) at y 340; Draw centres the trial
            // countdown on this point.
            FontPosition = new Vector2(graphics.PreferredBackBufferWidth * 0.5f, 340);


            IsTrialMode = Guide.IsTrialMode;

            ShowBuy = false;

            // Start here is paired with Stop in OnDeactivated and OnExiting.
            mtiks.Instance.Start("YOUR_MTIKS_APP_ID", Assembly.GetExecutingAssembly());

        }

        protected override void OnDeactivated(Object sender, System.EventArgs args)
        {
            mtiks.Instance.Stop();
            base.OnDeactivated(sender, args);
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            mtiks.Instance.Stop();
            base.OnExiting(sender, args);
        }

        /// <summary>

        /// UnloadContent will be called once per game and is the place to unload

        /// all content.

        /// </summary>

        protected override void UnloadContent()

        {

        }


        /// <summary>
        /// shuttingDown must be set before Join, because UpdateFluid only leaves its loop when it
        /// sees the flag; otherwise Join would wait forever. The finally block makes base.Dispose
        /// run even if Join throws.
        /// </summary>
        protected override void Dispose(bool disposing)

        {

            try

            {

                shuttingDown = true;



                if (disposing && fluidUpdateThread != null)

                {

                    fluidUpdateThread.Join();



                    fluidUpdateThread = null;

                }

            }

            finally

            {

                base.Dispose(disposing);

            }

        }

        bool ShowBuy;

        bool ISEmailSending;

        private float OverlayAlpha;

        private bool ShowOverlay;

        protected override void Update(GameTime gameTime)

        {
            // Converts elapsed milliseconds to seconds. Once more than a second has built up, the
            // game thread sleeps 1 ms, giving up the processor briefly.
            SleepTimer += (float)(gameTime.ElapsedGameTime.TotalMilliseconds/ 1000.0);
            if (SleepTimer > 1)
            {
                SleepTimer = 0;
                Thread.Sleep(1);
            }

            // A single re-read after activation instead of a Guide query on every frame.
            if (checkMode)
            {
                checkMode = false;
                IsTrialMode = Guide.IsTrialMode;
            }
            KeyboardState keyState = Keyboard.GetState();

            // Allows the game to exit



            if (OverlayAlpha < 0.1f)
            {
                // While the overlay is nearly hidden (alpha under 0.1), Back or Escape exits the
                // game. Otherwise the same keys only start the overlay fade-out.
                GamePadState gamePadState = GamePad.GetState(PlayerIndex.One);

                if (gamePadState.Buttons.Back == ButtonState.Pressed || keyState.IsKeyDown(Keys.Escape))
                {
                    Exit();
                }
            }
            else
            {
                if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed || keyState.IsKeyDown(Keys.Escape))
                {
                    ShowOverlay = false;
                }
            }



            // Time grows even during the email pause and on the buy screen, because it is updated
            // before those checks.
            Time = Time + (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Nothing in Update clears ShowBuy; only OnActivated and LoadContent set it back to
            // false.
            if (Time >= MaxTrialTime && IsTrialMode)
              {

                  ShowBuy = true;

              }

            // While the email composer is open, Update and Draw skip everything, including
            // base.Update. OnActivated clears the flag when the user comes back.
            if (!ISEmailSending)
            {
                buttonPressed -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                // X and Y are computed before currentPos is refreshed below, so they hold last
                // frame's pointer position in grid units. Example: pointer at (300, 180) with
                // sideSize 40 gives X = 300*40/600 = 20 and Y = 180*40/360 = 20, the centre of the
                // grid.
                float X = currentPos.X * sideSize / screenWidth;

                float Y = currentPos.Y * sideSize / screenHeight;



                TouchCollection touchCollection = TouchPanel.GetState();



                // F1 to F3 change only the ink colour, not Colour, so the selected tool stays the
                // same.
                if (keyState.IsKeyDown(Keys.F1))

                {

                    currentColor = new Vector4(1f, 0f, 0f, 1f);

                }
 

                if (keyState.IsKeyDown(Keys.F2))

                {

                    currentColor = new Vector4(0f, 1f, 0f, 1f);

                }

               if (keyState.IsKeyDown(Keys.F3))

                {

                    currentColor = new Vector4(0f, 0f, 1f, 1f);

                }

               // Space reacts only on the frame it goes down, by comparison with previousState. R,
               // by contrast, resets the grid on every frame it is held.
               if (keyState.IsKeyDown(Keys.Space) && !previousState.IsKeyDown(Keys.Space))

                {

                    fluid.update = !fluid.update;

                }

               if (keyState.IsKeyDown(Keys.R))

                {
                    fluid.Reset();

                }

               MouseState mouse = Mouse.GetState();

                currentPos = new Vector2(mouse.X, mouse.Y);

                leftStateOld = leftState;
                leftState = mouse.LeftButton;

                // Strokes are accepted only with the overlay almost faded out and no buy screen,
                // between x 90 and 510, which keeps them off the button columns at x 2–81 and
                // 520–599. The button must also have been held on the previous frame, so the first
                // frame of a press only records the position.
                if (OverlayAlpha < 0.1f && !ShowBuy && currentPos.X > 90 && currentPos.X < 510 && leftStateOld == ButtonState.Pressed)
                {
                    // The three checks exclude each other by Colour: eraser is 6, push is 7, and
                    // every other value paints.
                    if (leftState == ButtonState.Pressed && Colour != 7 && Colour != 6)
                    {
                        currentTex = paintTex;
                        makeImpulse(X, Y, true);
                    }

                    if (leftState == ButtonState.Pressed && Colour == 7)
                    {
                        currentTex = fingerTex;
                        makeImpulse(X, Y, false);
                    }

                    if (leftState == ButtonState.Pressed && Colour == 6)
                    {
                        currentTex = fingerTex;
                        removeInk(X, Y);
                    }
                }


                previousState = keyState;


                if (!ShowBuy)
                {
                    // Each touch point is tested against every button, so several touches in one
                    // frame can hit different buttons.
                    for (int i = 0; i < touchCollection.Count; i++)
                    {
                        TouchLocation touchLocation = touchCollection[i];

                        Vector2 positionTouch = touchLocation.Position;



                        // Buttons are 80x80 and placed 72 px apart vertically, in a left column at
                        // x 2 and a right column at x 520. Neighbours therefore overlap by 8 px,
                        // e.g. red covers y 2–81 and green y 74–153; a touch in the overlap
                        // matches both, and the later check wins.
                        int x = 2;

                        int y = 2;


                        int offset = 72;

                        if (OverlayAlpha < 0.1f)
                        {
                            Rectangle redButton = new Rectangle(x, y, 80, 80);

                            if (redButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                            {
                                currentColor = new Vector4(1f, 0f, 0f, 1f);

                                Colour = 0;

                            }

                            Rectangle greenButton = new Rectangle(x, y + offset, 80, 80);

                            if (greenButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                            {

                                currentColor = new Vector4(0f, 1f, 0f, 1f);

                                Colour = 1;

                            }

                            // Blue, yellow and magenta can be chosen only in the full version;
                            // Draw covers their icons with IconOver in trial mode.
                            if (!IsTrialMode)
                            {
                                Rectangle blueButton = new Rectangle(x, y + offset * 2, 80, 80);

                                if (blueButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                                {
                                    currentColor = new Vector4(0f, 0f, 1f, 1f);

                                    Colour = 2;
                                }

                                Rectangle yellowButton = new Rectangle(x, y + offset * 3, 80, 80);

                                if (yellowButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                                {

                                    currentColor = new Vector4(1f, 1f, 0f, 1f);


                                    Colour = 3;
                                }

                                Rectangle magentaButton = new Rectangle(x, y + offset * 4, 80, 80);

                                if (magentaButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                                {
                                    currentColor = new Vector4(1f, 0f, 1f, 1f);

                                    Colour = 4;
                                }
                            }

                            if (!IsTrialMode)
                            {
                                x = 520;

                                Rectangle resetButton = new Rectangle(x, y, 80, 80);

                                if (resetButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                                {
                                    // Reset reacts only if the mouse button was released on the
                                    // previous frame and the cooldown has run out, so holding a
                                    // finger on the button does not reset on every frame.
                                    if (leftStateOld == ButtonState.Released && buttonPressed < 0f)
                                    {
                                        buttonPressed = 0.2f;
                                        fluid.Reset();
                                    }
                                }

                                Rectangle eraserButton = new Rectangle(x, y + offset, 80, 80);

                                if (eraserButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                                {

                                    Colour = 6;
                                }
                            }

                            // Push and pause sit below reset and eraser in the right column and
                            // stay available in trial mode.
                            x = 520;
                            Rectangle pushButton = new Rectangle(x, y + offset * 2, 80, 80);

                            if (pushButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                            {
                                Colour = 7;
                            }

                            Rectangle pauseButton = new Rectangle(x, y + offset * 3, 80, 80);

                            if (pauseButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                            {
                                if (leftStateOld == ButtonState.Released && buttonPressed < 0f)
                                {
                                    buttonPressed = 0.2f;
                                    fluid.update = !fluid.update;
                                }
                                
                            }
                        }
                        // The overlay toggle is tested outside the alpha check, so the same button
                        // both opens and closes the overlay.
                        x = 520;
                        Rectangle overlayButton = new Rectangle(x, y + offset * 4, 80, 80);

                        if (overlayButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                        {
                            if (leftStateOld == ButtonState.Released && buttonPressed < 0f)
                            {
                                buttonPressed = 0.2f;
                                ShowOverlay = !ShowOverlay;
                            }
                        }

                         // Overlay controls respond only once alpha passes 0.5, about half a
                         // second after opening, since the fade-in adds one unit per second.
                         if (OverlayAlpha > 0.5f)
                         {

                             for (int k = 1; k < 6; k++)
                             {
                                 // Five quality buttons, each 70x30, start at qualityButtonsX and sit side
                                 // by side. For example, k = 3 covers x from 265 to 335. Draw
                                 // places the selection highlight using the same formula.
                                 Rectangle qualityButton = new Rectangle(qualityButtonsX + (k - 1) * 70, qualityButtonsY, 70, 30);

                                 if (qualityButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                                 {
                                     if (leftStateOld == ButtonState.Released && buttonPressed < 0f)
                                     {
                                         buttonPressed = 0.2f;
                                         // The mapping below runs from k = 1 → 20 cells to k = 5 →
                                         // 60 cells, in steps of 10.
                                         Quality = k;
                                         switch (Quality)
                                         {
                                             case 1:

                                                 sideSize = 20;

                                                 break;

                                             case 2:

                                                 sideSize = 30;

                                                 break;

                                             case 3:

                                                 sideSize = 40;

                                                 break;

                                             case 4:

                                                 sideSize = 50;

                                                 break;

                                             case 5:

                                                 sideSize = 60;

                                                 break;

                                         }
                                         // Changing quality rebuilds the grid, the colour buffer
                                         // and the ink texture together, because Draw copies
                                         // mp_ink0 into inkColors and texInk cell by cell, so all
                                         // three must have the same size. If anything fails, the
                                         // default 40x40 grid is restored. The worker thread keeps
                                         // updating whichever Fluid object the field refers to, so
                                         // a new grid goes into the field only once it is built.
                                         try
                                         {
                                             Fluid newFluid = new Fluid(this);
                                             newFluid.Init(sideSize, sideSize);
                                             inkColors = new Color[sideSize * sideSize];
                                             texInk.Dispose();
                                             texInk = new Texture2D(graphics.GraphicsDevice, sideSize, sideSize, false, SurfaceFormat.Color);
                                             InitFluid(newFluid);
                                             fluid = newFluid;
                                         }
                                         catch (Exception)
                                         {
                                             sideSize = 40;
                                             Fluid newFluid = new Fluid(this);
                                             newFluid.Init(sideSize, sideSize);
                                             inkColors = new Color[sideSize * sideSize];
                                             texInk = new Texture2D(graphics.GraphicsDevice, sideSize, sideSize, false, SurfaceFormat.Color);
                                             InitFluid(newFluid);
                                             fluid = newFluid;
                                         }
                                     }
                                 }
                             }
                             // Flips Alternate, which switches Draw to additive blending and shows
                             // the Cross marker.
                             Rectangle glowButton = new Rectangle(glowButtonX, glowButtonY, 64, 64);

                             if (glowButton.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                             {
                                 if (leftStateOld == ButtonState.Released && buttonPressed < 0f)
                                 {
                                     buttonPressed = 0.2f;
                                     Alternate = !Alternate;
                                 }
                             }

                             // A tap in the 420x100 area at the top of the overlay opens the email
                             // composer and sets ISEmailSending, which halts input handling until
                             // OnActivated runs.
                             Rectangle feedbackArea = new Rectangle(90, 30, 420, 100);

                             if (feedbackArea.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                             {
                                 if (leftStateOld == ButtonState.Released && buttonPressed < 0f)
                                 {
                                     buttonPressed = 0.2f;
                                     EmailComposeTask emailcomposer = new EmailComposeTask();
                                     emailcomposer.To = "games@studio.example";
                                     emailcomposer.Subject = "Regarding Liquid Physics";
                                     emailcomposer.Show();
                                     ISEmailSending = true;   
                                 }
                             }
                         }//end meno
                    }
                }
                else
                {
                    // On the buy screen, a single debounce check covers all touch points, and the
                    // two buttons are ignored while the Guide is visible.
                    if (leftStateOld == ButtonState.Released && buttonPressed < 0f)
                    {
                        for (int i = 0; i < touchCollection.Count; i++)
                        {
                            Vector2 positionTouch = touchCollection[i].Position;
                            // Two 229x61 buttons side by side at y 252: the left one opens the
                            // marketplace, the right one exits.
                            Rectangle BUYOK = new Rectangle(67, 252, 229, 61);
                            Rectangle BUYNOT = new Rectangle(304, 252, 229, 61);
                            if (!Guide.IsVisible)
                            {
                                if (BUYOK.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                                {
                                    Guide.ShowMarketplace(PlayerIndex.One);
                                }
                                else if (BUYNOT.Contains(new Point((int)positionTouch.X, (int)positionTouch.Y)))
                                {
                                    Exit();
                                }
                            }
                        }
                    }
                }

                // Fades in at one unit per second and out at two, so about 1 s to open and 0.5 s
                // to close; at 60 fps that is +0.0167 or −0.033 per frame. The clamp below keeps
                // the value between 0 and 1 for its use as alpha in Draw.
                if (ShowOverlay)
                {
                    OverlayAlpha += (float)gameTime.ElapsedGameTime.TotalSeconds;
                }
                else
                {
                    OverlayAlpha -= (float)gameTime.ElapsedGameTime.TotalSeconds*2f;
                }

                if (OverlayAlpha > 1)
                {
                    OverlayAlpha = 1;
                }
                else if (OverlayAlpha < 0)
                {
                    OverlayAlpha = 0;
                }
                // Saved after all input so that next frame's makeImpulse sees the movement made
                // during this frame.
                prevPos = currentPos;

                base.Update(gameTime);
            }

        }


        /// <summary>
        /// Steps the grid by a fixed 0.04 per call with no pause, however fast the thread runs. The
        /// field is read on each pass, so a grid swapped in by a quality change is used from the
        /// next step.
        /// </summary>
        private void UpdateFluid()

        {

            while (!shuttingDown)

            {

                fluid.Update(0.04f);

            }

        }

        /// <summary>
        /// Staging buffer that Draw fills from the ink field and uploads to texInk.
        /// </summary>
        Color[] inkColors;
        /// <summary>
        /// Glow mode toggled from the overlay; Draw uses it to choose additive or alpha blending.
        /// </summary>
        bool Alternate;

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>

        protected override void Draw(GameTime gameTime)

        {

            // The clear happens even while the email composer is open, so the screen stays black
            // during that time.
            graphics.GraphicsDevice.Clear(Color.Black);

            if (!ISEmailSending)
            {
                // Unbinds texture slot 0 so that texInk is not set on the device when SetData
                // writes to it.
                GraphicsDevice.Textures[0] = null;

                // The loop length comes from the ink array, and each element is turned into a
                // Color for the upload.
                for (int i = 0; i < fluid.mp_ink0.Length; i++)
                {
                    inkColors[i] = new Color(fluid.mp_ink0[i]);
                }
                texInk.SetData(inkColors);

                Color BGColor;
                // In glow mode the ink is added at full strength and the offset copies at 0.7,
                // which brightens overlaps. Otherwise the ink is alpha-blended at 0.7 and the
                // copies at 0.2. Linear sampling smooths the small grid as it is stretched to full
                // screen.
                if (Alternate)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.LinearClamp, null, null);
                    BGColor = new Color(1, 1, 1, 0.7f);
                    spriteBatch.Draw(texInk, new Rectangle(0, 0, screenWidth, screenHeight), new Color(1f, 1f, 1f, 1f));

                }
                else
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null);
                    BGColor = new Color(1, 1, 1, 0.2f);
                    spriteBatch.Draw(texInk, new Rectangle(0, 0, screenWidth, screenHeight), new Color(1, 1, 1, 0.7f));
                }
                // Four copies shifted 6 px right, left, down and up spread the ink into a soft
                // halo around the main image.
                spriteBatch.Draw(texInk, new Rectangle(6, 0, screenWidth, screenHeight), BGColor);
                spriteBatch.Draw(texInk, new Rectangle(-6, 0, screenWidth, screenHeight), BGColor);
                spriteBatch.Draw(texInk, new Rectangle(0, 6, screenWidth, screenHeight), BGColor);
                spriteBatch.Draw(texInk, new Rectangle(0, -6, screenWidth, screenHeight), BGColor);


                if (!ShowBuy)
                {
                    // Drawn after the ink in the same batch, so the button art sits on top of the
                    // fluid.
                    spriteBatch.Draw(Icons, new Rectangle(0, 0, screenWidth, screenHeight), new Color(1f, 1f, 1f, 1f));


                    if (IsTrialMode)
                    {
                        // Five IconOver marks, rotated by ±0.5 rad and scaled to 0.8, cover the
                        // three left and two right buttons that trial mode turns off.
                        spriteBatch.Draw(IconOver, new Vector2(0, 162), null, new Color(1f, 1f, 1f, 1f), -0.5f, Vector2.Zero, 0.8f, SpriteEffects.None, 1f);
                        spriteBatch.Draw(IconOver, new Vector2(0, 238), null, new Color(1f, 1f, 1f, 1f), -0.5f, Vector2.Zero, 0.8f, SpriteEffects.None, 1f);
                        spriteBatch.Draw(IconOver, new Vector2(0, 309), null, new Color(1f, 1f, 1f, 1f), -0.5f, Vector2.Zero, 0.8f, SpriteEffects.None, 1f);
                        spriteBatch.Draw(IconOver, new Vector2(552, 5), null, new Color(1f, 1f, 1f, 1f), 0.5f, Vector2.Zero, 0.8f, SpriteEffects.None, 1f);
                        spriteBatch.Draw(IconOver, new Vector2(552, 76), null, new Color(1f, 1f, 1f, 1f), 0.5f, Vector2.Zero, 0.8f, SpriteEffects.None, 1f);
                    }
                }
               
                // Acrtually draw
                spriteBatch.End();

                if (OverlayAlpha > 0f)
                {
                    // NonPremultiplied blending lets the alpha in the tint fade the overlay in and
                    // out.
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                    spriteBatch.Draw(Overlay, new Rectangle(0, 0, screenWidth, screenHeight), new Color(1f, 1f, 1f, OverlayAlpha));
                    // Example: Quality 3 draws the 70x30 slice at x 140 of Selection onto the
                    // screen at x 125 + 140 = 265, over the third quality button.
                    spriteBatch.Draw(Selection, new Rectangle(qualityButtonsX + (Quality - 1) * 70, qualityButtonsY, 70, 30), new Rectangle((Quality - 1) * 70, 0, 70, 30), new Color(1f, 1f, 1f, OverlayAlpha));
                    if (Alternate)
                    {
                        spriteBatch.Draw(Cross, new Rectangle(glowButtonX, glowButtonY, 64, 64), new Color(1, 1, 1, OverlayAlpha));
                    }
                    spriteBatch.End();
                }

                if (IsTrialMode && Time < MaxTrialTime)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

                    // The remaining seconds are truncated, e.g. Time 12.7 shows 47.
                    string text = "Trial time remaining : " + (int)(MaxTrialTime - Time);

                    Vector2 textOrigin = Font.MeasureString(text) / 2f;

                    spriteBatch.DrawString(Font, text, FontPosition, Color.White, 0f, textOrigin, 0.7f, SpriteEffects.None, 0.5f);
                    spriteBatch.End();
                }

                // Drawn last, so the buy screen covers the fluid, the icons and any overlay.
                if (ShowBuy)
                {
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
                    spriteBatch.Draw(BuyMe, new Rectangle(0, 0, screenWidth, screenHeight), new Color(1f, 1f, 1f, 1f));
                    spriteBatch.End();
                }
                // Component drawing, including the FPS counter's frame count, happens only when
                // not paused for email.
                base.Draw(gameTime);
            }
        }



        /// <summary>
        /// Stamps a square of sample points around grid position (X, Y), stepping by 0.1 from −0.5
        /// toward 0.5 on both axes. Velocity comes from the pointer's pixel movement since the last
        /// frame times forceFactor, e.g. a 20 px move gives 20 * 0.0007 = 0.014 per point before
        /// weighting.
        /// </summary>
        private void makeImpulse(float X, float Y, bool throwInk)

        {

            float scopeSize = 0.1f;
            float forceFactor = 0.0007f;
            float vX = currentPos.X - prevPos.X;
            float vY = currentPos.Y - prevPos.Y;



            for (float i = -0.5f; i < 0.5f; i += scopeSize)

            {

                for (float j = -0.5f; j < 0.5f; j += scopeSize)

                {

                    float distance = (float)Math.Sqrt(i * i + j * j);


                    // Push mode multiplies the offsets by 10, so the points spread over about ten
                    // cells, each getting the full unweighted velocity and no ink.
                    if (!throwInk)
                    {
                        fluid.AddValue(fluid.mp_xv0, i * 10 + X, j * 10 + Y, vX * forceFactor);
                        fluid.AddValue(fluid.mp_yv0, i * 10 + X, j * 10 + Y, vY * forceFactor);
                    }
                    else
                    {
                        // Paint mode keeps the points within about one cell and weights the
                        // velocity by 1 − distance: 1 at the centre, about 0.29 at the corner
                        // (−0.5, −0.5), where the distance is 0.707.
                        fluid.AddValue(fluid.mp_xv0, i + X, j + Y, vX * (1 - distance) * forceFactor);
                        fluid.AddValue(fluid.mp_yv0, i + X, j + Y, vY * (1 - distance) * forceFactor);

                        // Both the spread of the ink and its amount scale with m_w. Multiplying
                        // currentColor adds all four channels, alpha included.
                        float factor = 0.005f * fluid.m_w;
                        float inkFactor = 0.0002f * fluid.m_w;
                        
                        fluid.AddValue(fluid.mp_ink0, i * factor + X, j * factor + Y, inkFactor * currentColor);
                    }



                }

            }

        }

        /// <summary>
        /// Uses the same stamp pattern and scaling as ink painting, but subtracts the same amount
        /// from every channel, so ink of every colour is removed.
        /// </summary>
        private void removeInk(float X, float Y)
        {
            // Unlike painting, no velocity is added, so erasing removes ink without stirring the
            // fluid.
            float scopeSize = 0.1f;

            for (float i = -0.5f; i < 0.5f; i += scopeSize)
            {
                for (float j = -0.5f; j < 0.5f; j += scopeSize)
                {
                    float factor = 0.005f * fluid.m_w;
                    float inkFactor = 0.0002f * fluid.m_w;
                    fluid.RemoveValue(fluid.mp_ink0, i * factor + X, j * factor + Y, inkFactor * Vector4.One);
                }
            }
        }

        /// <summary>
        /// Used for the starting grid and for every grid built on a quality change, so all sizes
        /// share these simulation settings; a change here affects each of them.
        /// </summary>
        private void InitFluid(Fluid fluid)
        {

            fluid.m_diffusion_iterations = 1;

            fluid.m_velocity_diffusion = 1;

            fluid.m_pressure_diffusion = 4.0f;

            fluid.m_ink_diffusion = 0;


            fluid.m_vorticity = 1;

            fluid.m_pressure_acc = 1.0f;


            fluid.m_ink_advection = 150;

            fluid.m_velocity_advection = 150;

            fluid.m_pressure_advection = 100;

        }

    }

}
