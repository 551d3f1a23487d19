/*
 * Runs an advent calendar: 24 doors sit in a 6-by-4 grid over three switchable image sets, and the
 * doors up to the current December day are shown open. Update first advances the message, colour
 * and music timers, then reads up to four game pads and steps a small mode machine (Normal,
 * ZoomIn, ZoomOut, Credits) using press edges taken against the previous frame's pad states. Draw
 * renders the grid, zoomed image, credits and button hints into an off-screen render target, then
 * stretches it over a wrapping-paper background into the title-safe area and draws falling snow on
 * top. Initialize must run before LoadContent, because the door positions and volume ceiling it
 * sets are used by both Update and Draw.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Advent
{
    /// <summary>
    /// The game class owns all state; Update changes it and Draw only reads it, apart from
    /// resetting drawRect.
    /// </summary>
    public class Advent : Microsoft.Xna.Framework.Game
    {
        #region Fields
        SpriteBatch spriteBatch;
        /// <summary>
        /// Index into imageSets, advanced with Y outside trial mode and wrapped back to 0 after the
        /// last set.
        /// </summary>
        int currentImageSet = 0;
        Texture2D pixel;
        /// <summary>
        /// Holds five background papers; one is picked at random at load and used both behind the
        /// calendar and behind the credits.
        /// </summary>
        Texture2D[] wrappings;
        Texture2D doors;
        Texture2D bTex;
        Texture2D xTex;
        Texture2D yTex;
        Texture2D backTex;
        Texture2D startTex;
        SpriteFont font40;
        SpriteFont font30;
        int currentWrapping;
        Random random;
        /// <summary>
        /// Door size in render-target pixels; the zoom starts at scale .1, which on an 800x600
        /// drawRect is also 80x60.
        /// </summary>
        const int DOORWIDTH = 80;
        const int DOORHEIGHT = 60;
        const int DOORROWS = 4;
        const int DOORCOLS = 6;
        const int SCREENWIDTH = 800;
        const int SCREENHEIGHT = 600;
        /// <summary>
        /// Pixels the zoomed image moves per update toward its target corner.
        /// </summary>
        const float MOVESPEED = 15;
        const int IMAGESETS = 3;
        const int IMAGESPERSET = 24;
        const int MONTH = 12;
        /// <summary>
        /// Seconds between steps of the text colour cycle through textColors.
        /// </summary>
        const float COLORCHANGE = .5f;
        const string BUYMESSAGE = "To Buy";
        const string CANNOTBUYMESSAGE = "This account cannot purchase.";
        const string TRIALMESSAGE = "Cannot change image set in trial mode.";
        /// <summary>
        /// Both message timers count up to this; an overlay is visible only while its timer is
        /// below it.
        /// </summary>
        const float DISPLAYMESSAGEFOR = 2.5f;
        /// <summary>
        /// Seconds after each Play call during which a Stopped media state does not advance to the
        /// next song.
        /// </summary>
        const float PLAYTIMERLENGTH = 2.5f;
        /// <summary>
        /// Volume added per update while fading in; at 60 updates a second, going from 0 to 1 takes
        /// about 1000 updates, roughly 17 seconds.
        /// </summary>
        const float VOLUMEINCREMENT = .001f;
        /// <summary>
        /// Size of the zoomed image as a fraction of drawRect; the zoom runs from .1 to 1 in steps
        /// of .01.
        /// </summary>
        float currentZoomScale = .1f;
        Vector2 currentPosition = Vector2.Zero;
        /// <summary>
        /// Top-left corners of the 24 doors, indexed row * DOORCOLS + col, so index 7 is row 1,
        /// column 1.
        /// </summary>
        List<Vector2> imagePositions = new List<Vector2>();
        RenderTarget2D renderTarget;
        /// <summary>
        /// Captured once, so the open-door count does not change while the game runs past midnight.
        /// </summary>
        DateTime today = DateTime.Today;
        int currentSongIndex = 0;
        int currentColorIndex = 0;
        float timeElapsed = 0;
        float playStartedTimer = 0;
        bool playStarted = false;
        /// <summary>
        /// The fade starts each song at minVolume and raises it toward maxVolume, which holds the
        /// player's volume as read in Initialize.
        /// </summary>
        float minVolume = 0f;
        float maxVolume = 0f;
        float currentVolume = 0f;
        /// <summary>
        /// While true, Update raises the volume; while false, it records the current volume as the
        /// new ceiling instead.
        /// </summary>
        bool fadingMusic = false;
        /// <summary>
        /// December 1 of the current year, the day that counts as door index 0.
        /// </summary>
        DateTime firstDay = new DateTime(DateTime.Today.Year, MONTH, 1);
        enum ScreenMode
        {
            Normal,
            ZoomIn,
            ZoomOut,
            Credits
        }
        enum Direction
        {
            Up,
            Down,
            Left,
            Right
        }
        /// <summary>
        /// Normal allows door selection; ZoomIn and ZoomOut animate the chosen image; Credits shows
        /// the credits until B is pressed.
        /// </summary>
        ScreenMode currentMode = ScreenMode.Normal;
        List<ImageSet> imageSets = new List<ImageSet>();
        Microsoft.Xna.Framework.Rectangle drawRect = new Microsoft.Xna.Framework.Rectangle();
        /// <summary>
        /// Snow particles, updated and drawn every frame once LoadContent starts them.
        /// </summary>
        AnimatedModels snowFlakes = new AnimatedModels(50);
        /// <summary>
        /// Current and previous pad states per player; comparing the two turns held buttons into
        /// single presses.
        /// </summary>
        GamePadState[] gp;
        GamePadState[] pgp;
        /// <summary>
        /// View matrix inputs used only when drawing the snow.
        /// </summary>
        Vector3 cameraPosition = new Vector3(4.009792f, 5.923428f, 26.20025f);
        Vector3 cameraTarget = new Vector3(0f, -1f, 0);
        /// <summary>
        /// Highest door index shown open; Draw covers every index greater than this with a closed
        /// door.
        /// </summary>
        int openDoors = 0;
        /// <summary>
        /// Selected door index, kept within 0..23 by wrapping at both ends.
        /// </summary>
        int currentDoor = 0;
        GraphicsDeviceManager graphics;
        List<Song> songs = new List<Song>();
        /// <summary>
        /// Both start at the limit so neither message is shown at launch; setting one to 0 shows it
        /// for DISPLAYMESSAGEFOR seconds.
        /// </summary>
        float elapsedBuyMessageTime = DISPLAYMESSAGEFOR;
        float elapsedCannotBuyMessageTime = DISPLAYMESSAGEFOR;
        string creditsText = "Credits";
        /// <summary>
        /// Shown as "Back" in ZoomIn and Credits and as "Exit" otherwise; Update sets this each
        /// frame.
        /// </summary>
        string exitText = "Exit";
        string imageText = "Change image set";
        /// <summary>
        /// Colours used for all on-screen text, cycled every COLORCHANGE seconds.
        /// </summary>
        List<Color> textColors = new List<Color>();
        #endregion

        #region Initialization
        public Advent()
        {
            // The preferred back buffer is 800x600, which the render target and door layout are
            // sized to match.
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = SCREENWIDTH;
            graphics.PreferredBackBufferHeight = SCREENHEIGHT;
            graphics.ApplyChanges();
            Content.RootDirectory = "Content";
            // Guide and SignedInGamers, used for trial checks and the marketplace, rely on this
            // component being registered.
            Components.Add(new GamerServicesComponent(this));
        }

        protected override void Initialize()
        {
            random = new Random();
            // Frames are first drawn here at a fixed 800x600, then scaled into the title-safe area
            // in Draw; its contents are discarded between uses.
            renderTarget = new RenderTarget2D(graphics.GraphicsDevice, SCREENWIDTH, SCREENHEIGHT, false, SurfaceFormat.Color, DepthFormat.Depth16, 0, RenderTargetUsage.DiscardContents);
            // A single white texel; tinting it gives the coloured boxes, screen veils and selector
            // lines.
            pixel = new Texture2D(GraphicsDevice, 1, 1, true, SurfaceFormat.Color);
            Color[] data = new Color[1];
            for (int i = 0; i < data.Length; i++)
                data[i] = new Color(255, 255, 255, 255);
            pixel.SetData(data);

            // The door grid uses the top 90% of the viewport and leaves the bottom strip for the
            // button hints; at 800x600 that is 800x540.
            drawRect = new Microsoft.Xna.Framework.Rectangle(0, 0, graphics.GraphicsDevice.Viewport.Width, graphics.GraphicsDevice.Viewport.Height - (int)(graphics.GraphicsDevice.Viewport.Height * .1f));
            // At 800x540 each cell is 133 wide and 135 tall, so the margins below become 26 and
            // 37, which centre an 80x60 door in its cell.
            int colWidth = drawRect.Width / DOORCOLS;
            int rowHeight = drawRect.Height / DOORROWS;
            // Example: row 1, column 2 gives (2*133+26, 135+37) = (292, 172).
            int widthMargin = (colWidth - DOORWIDTH) / 2;
            int heightMargin = (rowHeight - DOORHEIGHT) / 2;
            for (int row = 0; row < DOORROWS; row++)
            {
                for (int col = 0; col < DOORCOLS; col++)
                {
                    imagePositions.Add(new Vector2(col * colWidth + widthMargin, row * rowHeight + heightMargin));
                }
            }
            // Days since December 1; this is negative before December in the same year.
            int days = today.Date.Subtract(firstDay.Date).Days;
            // Door index equals the day count, so on December 5 doors 0..4 (labelled 1 to 5) start
            // open; in any other month openDoors stays 0.
            if (today.Month == MONTH)
            {
                openDoors = days;
            }
            // One slot per player index; the previous states start as defaults until the first
            // Update copies real ones in.
            gp = new GamePadState[4];
            pgp = new GamePadState[4];
            textColors.Add(Color.Red);
            textColors.Add(Color.Green);
            textColors.Add(Color.Black);
            currentColorIndex = 0;
            // The starting volume becomes the ceiling the song fade climbs back to.
            maxVolume = MediaPlayer.Volume;
            base.Initialize();
        }

        protected override void LoadContent()
        {
            //Load Images
            spriteBatch = new SpriteBatch(GraphicsDevice);
            // Loads IMAGESETS sets of IMAGESPERSET textures each before anything else is drawn.
            LoadImages();
            // Assets are numbered 1..5 but stored at indices 0..4.
            wrappings = new Texture2D[5];
            for (int i = 1; i < 6; i++)
            {
                wrappings[i - 1] = Content.Load<Texture2D>("backgrounds\\wrapping_" + i);
            }
            //Pick a random wrapping.
            currentWrapping = random.Next(5);
            // Initialize the snow
            snowFlakes.LoadContent(Content);
            // Without this flag the snow is loaded but does not animate.
            snowFlakes.IsRunning = true;
            doors = Content.Load<Texture2D>("doors");
            bTex = Content.Load<Texture2D>("Buttons\\b");
            xTex = Content.Load<Texture2D>("Buttons\\x");
            yTex = Content.Load<Texture2D>("Buttons\\y");
            backTex = Content.Load<Texture2D>("Buttons\\back");
            startTex = Content.Load<Texture2D>("Buttons\\start");
            font40 = Content.Load<SpriteFont>("fonts\\font40");
            font30 = Content.Load<SpriteFont>("fonts\\font30");
            // Seven songs played in this order; Update wraps back to the first after the last.
            songs.Add(Content.Load<Song>("music\\Angels We Have Heard"));
            songs.Add(Content.Load<Song>("music\\Deck the Halls B"));
            songs.Add(Content.Load<Song>("music\\Jingle Bells 3"));
            songs.Add(Content.Load<Song>("music\\Oh Holy Night"));
            songs.Add(Content.Load<Song>("music\\Oh Xmas"));
            songs.Add(Content.Load<Song>("music\\Silent Night"));
            songs.Add(Content.Load<Song>("music\\We Wish You"));
            // Starts at volume 0 and fades in; since repeating is off, the song ends in the
            // Stopped state, which Update uses to move on.
            MediaPlayer.Play(songs[currentSongIndex]);
            MediaPlayer.IsRepeating = false;
            MediaPlayer.Volume = minVolume;
            fadingMusic = true;
            playStarted = true;
            playStartedTimer = PLAYTIMERLENGTH;
        }

        /// <summary>
        /// Loads the images into the ImageSets.
        /// </summary>
        public void LoadImages()
        {
            // Asset paths follow images\setN\imageset_N_M with N in 0..2 and M in 0..23; Draw
            // reads Images[i] for all 24 door positions, so every set needs 24 images.
            for (int i = 0; i < IMAGESETS; i++)
            {
                ImageSet set = new ImageSet();
                for (int j = 0; j < IMAGESPERSET; j++)
                {
                    // A missing asset throws from Content.Load, which stops loading.
                    set.Images.Add(Content.Load<Texture2D>("images\\set" + i + "\\imageset_" + i + "_" + j));
                }
                imageSets.Add(set);
            }
        }

        protected override void UnloadContent()
        {
        }
        #endregion
        #region Update and Input Handling

        protected override void Update(GameTime gameTime)
        {
            // Each message timer only runs while its message is showing, so it stays at the limit
            // afterward.
            if (elapsedBuyMessageTime < DISPLAYMESSAGEFOR)
            {
                elapsedBuyMessageTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
            }
            if (elapsedCannotBuyMessageTime < DISPLAYMESSAGEFOR)
            {
                elapsedCannotBuyMessageTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
            }
            // Every 0.5 seconds the colour index advances one step through the three colours,
            // wrapping back to 0.
            timeElapsed += (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (timeElapsed > COLORCHANGE)
            {
                timeElapsed = 0;
                currentColorIndex++;
                if (currentColorIndex >= textColors.Count)
                {
                    currentColorIndex = 0;
                }
            }
            // ZoomIn and Credits both leave with B, so the right-hand hint reads Back there.
            if (currentMode == ScreenMode.Credits || currentMode == ScreenMode.ZoomIn) {
                exitText = "Back";
            }
            else
            {
                exitText = "Exit";
            }
            // Counts down the grace period after a song starts; once it ends, a Stopped state
            // means the song has finished.
            if (playStarted) {
                playStartedTimer -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (playStartedTimer <= 0)
                {
                    playStarted = false;
                }
            }
            // Raises the volume by VOLUMEINCREMENT per update until it reaches maxVolume.
            if (fadingMusic)
            {
                if(MediaPlayer.Volume < maxVolume)
                {
                    MediaPlayer.Volume += VOLUMEINCREMENT;
                }
            }
            else
            {
                maxVolume = MediaPlayer.Volume;
            }
            // Advances to the next song and wraps to 0 after the last, restarting the fade and the
            // grace timer.
            if (MediaPlayer.State == MediaState.Stopped && !playStarted)
            {
                currentSongIndex++;
                if (currentSongIndex >= songs.Count)
                {
                    currentSongIndex = 0;
                }
                MediaPlayer.Play(songs[currentSongIndex]);
                MediaPlayer.Volume = minVolume;
                fadingMusic = true;
                playStarted = true;
                playStartedTimer = PLAYTIMERLENGTH;
            }
            // All four pads are read every frame, whether or not they are connected.
            gp[0] = GamePad.GetState(PlayerIndex.One);
            gp[1] = GamePad.GetState(PlayerIndex.Two);
            gp[2] = GamePad.GetState(PlayerIndex.Three);
            gp[3] = GamePad.GetState(PlayerIndex.Four);
            // The zoom steps once per update, however many pads are handled.
            bool zoomStepped = false;
            for (int gpIndex = 0; gpIndex < gp.Length; gpIndex++)
            {
                GamePadState pad = gp[gpIndex];
                GamePadState prev = pgp[gpIndex];
                PlayerIndex player = (PlayerIndex)gpIndex;
                // Pads of these types, and any of unknown type, are skipped entirely, so they can
                // neither move the selection nor exit.
                GamePadCapabilities c = GamePad.GetCapabilities(player);
                if (c.GamePadType == GamePadType.AlternateGuitar || c.GamePadType == GamePadType.DancePad ||
                    c.GamePadType == GamePadType.DrumKit || c.GamePadType == GamePadType.Guitar ||
                    c.GamePadType == GamePadType.Wheel || c.GamePadType == GamePadType.Unknown)
                {
                    continue;
                }
                // Back exits from any mode on any pad and is checked every frame, not only on the
                // press edge.
                if (pad.IsButtonDown(Buttons.Back))
                {
                    this.Exit();
                }
                if (currentMode == ScreenMode.Normal)
                {
                    // Start only matters in trial mode; if the signed-in player may purchase, the
                    // marketplace opens unless the guide is already shown.
                    if (pad.IsButtonDown(Buttons.Start) && prev.IsButtonUp(Buttons.Start))
                    {
                        if (Guide.IsTrialMode)
                        {
                            // A player who is not signed in yields null here, which falls through
                            // to the cannot-purchase message.
                            SignedInGamer g = Gamer.SignedInGamers[player];
                            if (g != null && g.Privileges.AllowPurchaseContent)
                            {
                                if (!Guide.IsVisible)
                                {
                                    Guide.ShowMarketplace(player);
                                }
                            }
                            else
                            {
                                // Hides the buy overlay and shows the cannot-purchase one, so at
                                // most one overlay appears at a time.
                                elapsedBuyMessageTime = DISPLAYMESSAGEFOR;
                                elapsedCannotBuyMessageTime = 0;

                            }
                        }
                    }
                    // In the full game Y cycles the image set; in trial mode it shows the trial
                    // overlay with the Start-to-buy hint instead.
                    if (pad.IsButtonDown(Buttons.Y) && prev.IsButtonUp(Buttons.Y))
                    {
                        if (!Guide.IsTrialMode)
                        {
                            currentImageSet++;
                            if (currentImageSet >= imageSets.Count)
                            {
                                currentImageSet = 0;
                            }
                        }
                        else
                        {
                            // Clears the cannot-purchase overlay and starts the trial overlay.
                            elapsedCannotBuyMessageTime = DISPLAYMESSAGEFOR;
                            elapsedBuyMessageTime = 0;
                        }
                    }
                    // Opens door openDoors+1 if the days since December 1 reach its index;
                    // otherwise, on an already open door, starts the zoom from that door's corner.
                    if (pad.IsButtonDown(Buttons.A) && prev.IsButtonUp(Buttons.A))
                    {
                        //Open the next door once its day has come.
                        if (currentDoor == openDoors + 1 && currentDoor <= today.Date.Subtract(firstDay.Date).Days)
                        {
                            openDoors++;
                        }
                        //If we go to click on a door in the past, move that door here, grow it and show it.
                        else if (currentDoor <= openDoors)
                        {
                            // Zoom begins at door size (scale .1) on the door's own corner, so the
                            // image appears to grow out of it.
                            currentPosition = imagePositions[currentDoor];
                            currentZoomScale = .1f;
                            currentMode = ScreenMode.ZoomIn;
                        }
                    }
                    // X switches to the credits; further input in Normal is still read this frame,
                    // since the mode test came before.
                    if (pad.IsButtonDown(Buttons.X) && prev.IsButtonUp(Buttons.X))
                    {
                        currentMode = ScreenMode.Credits;
                    }
                        //Moving right.
                        if (IsGPMove(pad, prev, Direction.Right))
                        {
                            currentDoor++;
                        }
                        //Moving left.
                        if (IsGPMove(pad, prev, Direction.Left))
                        {
                            currentDoor--;
                        }
                    
                        // Wraps the selection: moving left from 0 goes to 23, and moving right
                        // from 23 goes to 0.
                        if (currentDoor < 0)
                        {
                            currentDoor = imagePositions.Count - 1;
                        }
                        if (currentDoor > imagePositions.Count - 1)
                        {
                            currentDoor = 0;
                        }
                    }
                
                else if (currentMode == ScreenMode.ZoomIn)
                {
                    // Growth of .01 per update takes 90 updates to reach scale 1 from .1.
                    if (currentZoomScale < 1 && !zoomStepped)
                    {
                        currentZoomScale += .01f;
                    }
                    // Movement is along a unit vector toward the origin, so both coordinates cross
                    // zero together and are snapped to exactly zero.
                    if (currentPosition.X <= 0 && currentPosition.Y <= 0)
                    {
                        currentPosition = Vector2.Zero;
                    }
                    else if (!zoomStepped)
                    {
                        // Example: from (292, 172), about 339 pixels away, the image arrives in
                        // about 23 steps of 15 pixels.
                        Vector2 dir = Vector2.Zero - currentPosition;
                        dir.Normalize();
                        currentPosition += dir * MOVESPEED;
                    }
                    zoomStepped = true;
                    // B reverses the animation from wherever it currently stands.
                    if (pad.IsButtonDown(Buttons.B) && prev.IsButtonUp(Buttons.B))
                    {
                        currentMode = ScreenMode.ZoomOut;
                    }
                }
                else if (currentMode == ScreenMode.ZoomOut)
                {
                    // Shrinks by .01 per update while the image moves back toward the selected
                    // door's corner.
                    if (currentZoomScale != .1f && !zoomStepped)
                    {
                        currentZoomScale -= .01f;
                    }
                    // The door corner lies down and to the right of the origin, so reaching or
                    // passing it on both axes snaps the image onto it.
                    if (currentPosition.X >= imagePositions[currentDoor].X && currentPosition.Y >= imagePositions[currentDoor].Y)
                    {
                        currentPosition = imagePositions[currentDoor];
                    }
                    else if (!zoomStepped)
                    {
                        Vector2 dir = imagePositions[currentDoor] - currentPosition;
                        dir.Normalize();
                        currentPosition += dir * MOVESPEED;
                    }
                    zoomStepped = true;
                    // Returns to Normal once the image is back to door size and within one pixel
                    // of the door corner.
                    if (currentZoomScale <= .1f
                        && (imagePositions[currentDoor].X - currentPosition.X < 1)
                        && (imagePositions[currentDoor].Y - currentPosition.Y < 1))
                    {
                        currentMode = ScreenMode.Normal;
                    }
                }
                else if (currentMode == ScreenMode.Credits)
                {
                    if (pad.IsButtonDown(Buttons.B) && prev.IsButtonUp(Buttons.B))
                    {
                        currentMode = ScreenMode.Normal;
                    }
                }
            }
            // Stored after all pads are handled so next frame's press edges compare against this
            // frame.
            pgp[0] = gp[0];
            pgp[1] = gp[1];
            pgp[2] = gp[2];
            pgp[3] = gp[3];
            // The snow advances every frame in every mode.
            snowFlakes.Update(gameTime);
            base.Update(gameTime);
        }

        /// <summary>
        /// Reports a fresh move: a D-pad press edge, or the left stick crossing .1 in that
        /// direction since the previous frame. Example: stick X going from .05 to .6 counts as
        /// Right once, and holding at .6 does not repeat.
        /// </summary>
        private bool IsGPMove(GamePadState gp, GamePadState pgp, Direction dir)
        {
            // Update only asks for Left and Right.
            switch (dir)
            {
                case Direction.Up:
                    return (gp.IsButtonDown(Buttons.DPadDown) && pgp.IsButtonUp(Buttons.DPadDown)) ||
                        (gp.ThumbSticks.Left.Y >= .1f && pgp.ThumbSticks.Left.Y <= .1f);
                case Direction.Down:
                    return (gp.IsButtonDown(Buttons.DPadUp) && pgp.IsButtonUp(Buttons.DPadUp)) ||
                        (gp.ThumbSticks.Left.Y <= -.1f && pgp.ThumbSticks.Left.Y >= -.1f);
                case Direction.Left:
                    return (gp.IsButtonDown(Buttons.DPadLeft) && pgp.IsButtonUp(Buttons.DPadLeft)) ||
                        (gp.ThumbSticks.Left.X <= -.1f && pgp.ThumbSticks.Left.X >= -.1f);
                case Direction.Right:
                    return (gp.IsButtonDown(Buttons.DPadRight) && pgp.IsButtonUp(Buttons.DPadRight)) ||
                        (gp.ThumbSticks.Left.X >= .1f && pgp.ThumbSticks.Left.X <= .1f);
            }
            return false;
        }
        #endregion

        protected override void Draw(GameTime gameTime)
        {
            // Everything up to the matching SetRenderTarget(null) is drawn into the 800x600
            // off-screen target.
            graphics.GraphicsDevice.SetRenderTarget(renderTarget);
            // A transparent clear lets the background show through wherever nothing is drawn when
            // the target is composited.
            this.GraphicsDevice.Clear(Color.Transparent);
            // Immediate mode draws in call order, so later items here layer over earlier ones:
            // images, doors, zoom, credits, hints, overlays, selector.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);

            //Draw the images of the current set behind the doors.
            for (int i = 0; i < imagePositions.Count; i++)
            {
                // The current set's image is drawn under every door; a closed door simply covers
                // it.
                spriteBatch.Draw(imageSets[currentImageSet].Images[i],
                    new Microsoft.Xna.Framework.Rectangle((int)imagePositions[i].X,
                        (int)imagePositions[i].Y, DOORWIDTH, DOORHEIGHT),
                        Color.White);
            }
            //Draw the closed doors for the doors not opened yet.
            for (int i = 0; i < imagePositions.Count; i++)
            {
                // Door i stays closed while its index is above openDoors, and its label is the
                // 1-based number i+1.
                if (i > openDoors)
                {
                    Microsoft.Xna.Framework.Rectangle destRect = new Microsoft.Xna.Framework.Rectangle((int)imagePositions[i].X,
                            (int)imagePositions[i].Y, DOORWIDTH, DOORHEIGHT);
                    spriteBatch.Draw(doors,
                        destRect,
                        Color.White);
                    // The number is centred by subtracting half its measured size from the door's
                    // centre.
                    spriteBatch.DrawString(font40, (i + 1).ToString(), new Vector2(destRect.X + destRect.Width / 2 - font40.MeasureString((i + 1).ToString()).X / 2, destRect.Y + destRect.Height / 2 - font40.MeasureString((i + 1).ToString()).Y / 2), Color.Red);
                }
            }
            
            //Draw the zoom if we are in one of the modes.
            if (currentMode == ScreenMode.ZoomIn || currentMode == ScreenMode.ZoomOut)
            {
                // The image grows from currentPosition to drawRect scaled by currentZoomScale,
                // covering the grid as it grows.
                spriteBatch.Draw(imageSets[currentImageSet].Images[currentDoor],
                    new Microsoft.Xna.Framework.Rectangle((int)currentPosition.X, 
                        (int)currentPosition.Y, 
                        (int)(drawRect.Width * currentZoomScale), 
                        (int)(drawRect.Height * currentZoomScale)), 
                    Color.White);
            }
            //Draw the credits screen if we are there.
            if (currentMode == ScreenMode.Credits)
            {
                // The credits page covers the whole target with the wrapping paper and then a
                // translucent black veil (alpha 100) for readability.
                spriteBatch.Draw(wrappings[currentWrapping], 
                    new Microsoft.Xna.Framework.Rectangle(0, 0, graphics.GraphicsDevice.Viewport.Width, graphics.GraphicsDevice.Viewport.Height), 
                    Color.White);
                // Alpha 100 of 255 darkens the paper by roughly 40%.
                spriteBatch.Draw(pixel, new Microsoft.Xna.Framework.Rectangle(0, 0, 
                    graphics.GraphicsDevice.Viewport.Width, 
                    graphics.GraphicsDevice.Viewport.Height),
                    new Color(Color.Black.R, Color.Black.G, Color.Black.B, (byte)100));
                // Lines are centred on half of drawRect's right edge, and each line moves down by
                // its measured height.
                Vector2 pos = new Vector2((drawRect.X + drawRect.Width) / 2, drawRect.Y);
                string text = "Credits";
                spriteBatch.DrawString(font30, text, pos - new Vector2(font30.MeasureString(text).X / 2, 0), textColors[currentColorIndex]);
                pos.Y += font30.MeasureString(text).Y / 2;
                text = "=======";
                spriteBatch.DrawString(font30, text, pos - new Vector2(font30.MeasureString(text).X / 2, 0), textColors[currentColorIndex]);
                pos.Y += font30.MeasureString(text).Y;
                text = "Music: Kevin MacLeod";
                spriteBatch.DrawString(font30, text, pos - new Vector2(font30.MeasureString(text).X / 2, 0), textColors[currentColorIndex]);
                pos.Y += font30.MeasureString(text).Y;
                text = "Images: Under license";
                spriteBatch.DrawString(font30, text, pos - new Vector2(font30.MeasureString(text).X / 2, 0), textColors[currentColorIndex]);
                pos.Y += font30.MeasureString(text).Y;
                text = "Everything Else: PelveLin";
                spriteBatch.DrawString(font30, text, pos - new Vector2(font30.MeasureString(text).X / 2, 0), textColors[currentColorIndex]);
                pos.Y += font30.MeasureString(text).Y * 1.5f;
            }

            //Draw the correct button sets.
            if (currentMode == ScreenMode.Normal)
            {
                // Hint bar along the bottom: X and Credits at the left, Back and the exit text at
                // the right, Y and the image-set text near the middle.
                Vector2 pos = new Vector2(0, graphics.GraphicsDevice.Viewport.Height - xTex.Height);
                spriteBatch.Draw(xTex, pos, Color.White);
                pos.X += (xTex.Width * 1.1f);
                spriteBatch.DrawString(font30, creditsText, pos, textColors[currentColorIndex]);
                
                // Right-aligned: the text ends at the viewport edge and the icon sits just left of
                // it, with 10% spacing.
                pos = new Vector2(graphics.GraphicsDevice.Viewport.Width - font30.MeasureString(exitText).X, graphics.GraphicsDevice.Viewport.Height - xTex.Height);
                spriteBatch.DrawString(font30, exitText, pos, textColors[currentColorIndex]);
                pos.X -= (backTex.Width * 1.1f);
                spriteBatch.Draw(backTex, pos, Color.White);

                // Centres the text-plus-icon pair, then moves it right by 10% of its own x offset
                // to leave room for the icon, which is drawn to the left of the text.
                pos = new Vector2(graphics.GraphicsDevice.Viewport.Width / 2 - (font30.MeasureString(imageText).X + yTex.Width * 1.1f) / 2, graphics.GraphicsDevice.Viewport.Height - yTex.Height);
                pos.X += pos.X * .1f;
                spriteBatch.DrawString(font30, imageText, pos, textColors[currentColorIndex]);
                pos.X -= (yTex.Width * 1.1f);
                spriteBatch.Draw(yTex, pos, Color.White);
            }
            // In ZoomIn and Credits only the B hint with Back is shown; ZoomOut shows no hint.
            if (currentMode == ScreenMode.ZoomIn || currentMode == ScreenMode.Credits)
            {
                Vector2 pos = new Vector2(graphics.GraphicsDevice.Viewport.Width - font30.MeasureString(exitText).X, graphics.GraphicsDevice.Viewport.Height - xTex.Height);
                spriteBatch.DrawString(font30, exitText, pos, textColors[currentColorIndex]);
                pos.X -= (bTex.Width * 1.1f);
                spriteBatch.Draw(bTex, pos, Color.White);
            }
            //In case they want to actually buy the game.            
            if (elapsedBuyMessageTime < DISPLAYMESSAGEFOR)
            {
                // The box is padded by 10 pixels on each side and is two text lines tall, for the
                // message and the Start-to-buy line.
                Microsoft.Xna.Framework.Rectangle r = new Microsoft.Xna.Framework.Rectangle((int)(graphics.GraphicsDevice.Viewport.Width / 2 - font30.MeasureString(TRIALMESSAGE).X / 2 - 10), (int)(graphics.GraphicsDevice.Viewport.Height / 2 - font30.MeasureString(TRIALMESSAGE).Y / 2 - 5), (int)(font30.MeasureString(TRIALMESSAGE).X + 20), (int)(font30.MeasureString(TRIALMESSAGE).Y * 2 + 10));
                spriteBatch.Draw(pixel, r, new Color(Color.White.R, Color.White.G, Color.White.B, (byte)125));
                Vector2 pos = new Vector2(graphics.GraphicsDevice.Viewport.Width / 2 - font30.MeasureString(TRIALMESSAGE).X / 2, graphics.GraphicsDevice.Viewport.Height / 2 - font30.MeasureString(TRIALMESSAGE).Y / 2);
                spriteBatch.DrawString(font30, TRIALMESSAGE, pos, textColors[currentColorIndex]);
                pos.Y += font30.MeasureString(TRIALMESSAGE).Y;
                // The second line is placed from the buy text's half width and shifted by half the
                // Start icon, with the text following the icon.
                pos.X = graphics.GraphicsDevice.Viewport.Width / 2 - font30.MeasureString(BUYMESSAGE).X / 2 + startTex.Width / 2;
                spriteBatch.Draw(startTex, pos, Color.White);
                pos.X += startTex.Width;
                spriteBatch.DrawString(font30, BUYMESSAGE, pos, textColors[currentColorIndex]);
            }
            if (elapsedCannotBuyMessageTime < DISPLAYMESSAGEFOR)
            {
                // A one-line box for the cannot-purchase message, centred on the viewport with the
                // same padding.
                Microsoft.Xna.Framework.Rectangle r = new Microsoft.Xna.Framework.Rectangle((int)(graphics.GraphicsDevice.Viewport.Width / 2 - font30.MeasureString(CANNOTBUYMESSAGE).X / 2 - 10), (int)(graphics.GraphicsDevice.Viewport.Height / 2 - font30.MeasureString(CANNOTBUYMESSAGE).Y / 2 - 5), (int)(font30.MeasureString(CANNOTBUYMESSAGE).X + 20), (int)(font30.MeasureString(CANNOTBUYMESSAGE).Y + 10));
                spriteBatch.Draw(pixel, r, new Color(Color.White.R, Color.White.G, Color.White.B, (byte)125));
                Vector2 pos = new Vector2(graphics.GraphicsDevice.Viewport.Width / 2 - font30.MeasureString(CANNOTBUYMESSAGE).X / 2, graphics.GraphicsDevice.Viewport.Height / 2 - font30.MeasureString(CANNOTBUYMESSAGE).Y / 2);
                spriteBatch.DrawString(font30, CANNOTBUYMESSAGE, pos, textColors[currentColorIndex]);
            }
            

            // The yellow selector frames the chosen door only in Normal mode.
            if (currentMode == ScreenMode.Normal)
            {
                DrawSelector();
            }
            spriteBatch.End();
            base.Draw(gameTime);
            // Switches back to the back buffer; the target's frame is now used as a texture.
            graphics.GraphicsDevice.SetRenderTarget(null);
            // Draw the frame into the title safe area.
            drawRect = graphics.GraphicsDevice.Viewport.TitleSafeArea;
            // Composite order: wrapping paper, a black veil at alpha 125, the scaled frame, then
            // the snow in 3D over it all.
            graphics.GraphicsDevice.Clear(Color.CornflowerBlue);
            spriteBatch.Begin();
            // The background fills the whole viewport, including the area outside the title-safe
            // rectangle.
            spriteBatch.Draw(wrappings[currentWrapping],
                new Microsoft.Xna.Framework.Rectangle(0, 0, graphics.GraphicsDevice.Viewport.Width, graphics.GraphicsDevice.Viewport.Height), Color.White);
            spriteBatch.Draw(pixel, new Microsoft.Xna.Framework.Rectangle(0, 0, 
                graphics.GraphicsDevice.Viewport.Width, 
                    graphics.GraphicsDevice.Viewport.Height), 
                    new Color(Color.Black.R, Color.Black.G, Color.Black.B, (byte)125));
            // The 800x600 frame is stretched into drawRect, which the preceding line set to the
            // title-safe area.
            spriteBatch.Draw(renderTarget, drawRect, Color.White);
            spriteBatch.End();
            // Draw the snow
            snowFlakes.Draw(gameTime, Matrix.CreateLookAt(cameraPosition, cameraTarget, Vector3.Up),
                Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(45),
                    graphics.GraphicsDevice.Viewport.AspectRatio, 1.0f, 10000));

        }
        /// <summary>
        /// Outlines the selected door with four 2-pixel yellow lines, drawn clockwise from the
        /// top-left corner.
        /// </summary>
        private void DrawSelector()
        {
            // Uses the same rectangle that the door and its image are drawn into.
            Microsoft.Xna.Framework.Rectangle outline = new Microsoft.Xna.Framework.Rectangle((int)imagePositions[currentDoor].X, (int)imagePositions[currentDoor].Y, DOORWIDTH, DOORHEIGHT);
            Color c = Color.Yellow;
            float width = 2;
            DrawLine(width, c, new Vector2(outline.X, outline.Y), new Vector2(outline.X + outline.Width, outline.Y));
            DrawLine(width, c, new Vector2(outline.X + outline.Width, outline.Y), new Vector2(outline.X + outline.Width, outline.Y + outline.Height));
            DrawLine(width, c, new Vector2(outline.X + outline.Width, outline.Y + outline.Height), new Vector2(outline.X, outline.Y + outline.Height));
            DrawLine(width, c, new Vector2(outline.X, outline.Y + outline.Height), new Vector2(outline.X, outline.Y));
        }
        
        /// <summary>
        /// Draws a line as the white texel stretched to the segment's length and width, then
        /// rotated about point1.
        /// </summary>
        private void DrawLine(float width, Color color, Vector2 point1, Vector2 point2)
        {
            // Example: the top edge from (26, 37) to (106, 37) gives angle 0 and length 80, an
            // 80x2 strip.
            float angle = (float)Math.Atan2(point2.Y - point1.Y, point2.X - point1.X);
            float length = Vector2.Distance(point1, point2);

            // Scale (length, width) turns the 1x1 texel into the segment; origin zero pins the
            // rotation at point1.
            spriteBatch.Draw(pixel, point1, null, color,
                       angle, Vector2.Zero, new Vector2(length, width),
                       SpriteEffects.None, 0);
        }
    }
}
