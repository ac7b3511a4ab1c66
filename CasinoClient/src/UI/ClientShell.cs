/*
 * Runs the client's screens and session flow. On start it tries to resume a saved session and
 * otherwise shows the login form. After that, the ApiClient's SignedIn and SignedOut events switch
 * between the login and wallet screens, and GameConnection's Connected and Disconnected events
 * handle entering and leaving the world. Wallet, daily-bonus and history loads all go through
 * RunMain, which counts busy work to disable buttons and stamps each load with sessionEpoch so
 * that replies from an earlier session are dropped. While in the world, Update drives the table
 * players, pointer, name tags, friend polling and the daily countdown, and ApplyInputMode keeps
 * cursor lock and player input matched to whichever menu or panel is open.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Casino.Client.Api;
using Casino.Client.Tables.Play;
using Casino.Client.World;
using Casino.Client.World.Controls;
using Casino.Common;
using Casino.Common.Http;
using Casino.Common.Tables;
using Casino.Shared;
using Casino.Shared.Contracts;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Casino.Client.UI
{
    /// <summary>
    /// The whole game client: bootstrap, login screen, wallet screen, settings, and
    /// the Netcode connection. The layout comes from Resources/UI/ClientShell and is wired in code.
    ///
    /// Bootstrap: for a build with no host/server flag, RuntimeInitializeOnLoadMethod puts
    /// this component on a DontDestroyOnLoad object after the first scene loads, unless
    /// the scene already has one.
    /// </summary>
    public sealed class ClientShell : MonoBehaviour
    {
        /// <summary>
        /// Empty until BuildUi creates the table players, so the loops over it in OnDestroy,
        /// SetMenuOpen and Playing find nothing rather than null before then.
        /// </summary>
        ITablePlay[] games = new ITablePlay[0];

        ApiClient api;
        ITokenStore savedTokens;
        GameConnection connection;
        CameraRig cameraRig;
        CasinoAudio sound;
        CharacterPanel characterPanel;
        Friends.FriendsDirectory friends;
        Friends.FriendsPanel friendsPanel;
        NameTags nameTags;
        InputAction menuKey;
        InputAction cameraKey;
        InputAction friendsKey;
        /// <summary>
        /// Last style string known to be stored on the server. SaveStyle compares against it to
        /// skip a request when nothing changed, and it only moves forward after a successful save.
        /// </summary>
        string savedStyle = "";

        // screens
        VisualElement root;
        VisualElement loadingScreen, loginScreen, mainScreen, worldScreen, worldMenu, worldHint, crosshair;
        Button tabLogin, tabRegister, submit, logout, refresh, claim, loadMore, enter;
        Button cameraFirst, cameraThird, resume, leave, friendsButton;
        Label worldNotice;
        /// <summary>
        /// Unscaled time at which Update hides the world notice; ShowWorldNotice sets it 4 seconds
        /// ahead.
        /// </summary>
        float worldNoticeUntil;
        /// <summary>
        /// Unscaled time of the next friends refresh. Setting it to 0 makes Update poll on the very
        /// next frame.
        /// </summary>
        float nextFriendsPoll;
        TextField username, password, passwordConfirm;
        Toggle remember;
        Label loadingText, loginHint, loginError, playerName, balance, dailyInfo, mainError;
        ScrollView historyList;
        /// <summary>
        /// cursorFree caches the CursorFree value that ApplyInputMode last applied, so Update can
        /// notice when CursorFree changes on its own (a table starting to want the cursor) and
        /// reapply.
        /// </summary>
        bool menuOpen, cursorFree;
        bool registerMode;
        /// <summary>
        /// A counter rather than a flag, because several RunMain loads can overlap; buttons come
        /// back only when every SetBusy(true) has been matched by a SetBusy(false).
        /// </summary>
        int busyCount;
        bool onMainScreen;

        /// <summary>
        /// Last fetched daily status. It is null before the first load and after sign-out, which
        /// stops Update's countdown and keeps SetBusy from touching the claim button.
        /// </summary>
        DailyStatusResponse daily;
        /// <summary>
        /// Cursor for the next history page, taken from the last page received; null means there
        /// are no more pages, and the Load more button is hidden.
        /// </summary>
        long? historyCursor;
        float nextDailyTick;
        /// <summary>
        /// Bumped on every sign-in and sign-out. Each load captures it when it starts and discards
        /// its reply if it changed. For example, a load started at epoch 3, then logout (4) and
        /// login (5): the old reply is dropped.
        /// </summary>
        int sessionEpoch;

        public ApiClient Api => api;

        // ---------------------------------------------------------------- bootstrap

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Application.isBatchMode || NetworkRole.IsServer) return;     // dedicated server: no client
            if (FindAnyObjectByType<ClientShell>() != null) return;          // already in the scene

            var go = new GameObject("CasinoClient");
            DontDestroyOnLoad(go);
            go.AddComponent<ClientShell>();
        }

        /// <summary>
        /// The API client must exist before BuildUi, because the table players, friends directory
        /// and friends panel receive it in their constructors.
        /// </summary>
        void Awake()
        {
            var config = ClientConfig.Load();
            savedTokens = new PlayerPrefsTokenStore(config.ApiBaseUrl);
            api = new ApiClient(new UnityWebRequestTransport(config.ApiBaseUrl), savedTokens);
            // Subscribed before Start calls TryResumeAsync, so a resumed session arrives through
            // OnSignedIn like a fresh login.
            api.SignedIn += OnSignedIn;
            api.SignedOut += OnSignedOut;
            Debug.Log("[Casino] API: " + config.ApiBaseUrl);

            EnsureEventSystem();

            sound = gameObject.AddComponent<CasinoAudio>();
            BuildUi();

            // Without a NetworkManager the connection stays null; EnterWorld then reports an
            // error, and Leave calls are skipped through the null-conditional.
            if (NetworkManager.Singleton != null)
            {
                connection = new GameConnection(api, NetworkManager.Singleton);
                connection.Connected += OnEnteredWorld;
                connection.Disconnected += OnLeftWorld;
            }

            cameraRig = gameObject.AddComponent<CameraRig>();

            // The three key actions are created here but enabled only in OnEnteredWorld and
            // disabled in OnLeftWorld, so they do nothing on the login and wallet screens.
            menuKey = new InputAction("Menu", InputActionType.Button);
            menuKey.AddBinding("<Keyboard>/escape");
            menuKey.AddBinding("<Gamepad>/start");
            menuKey.performed += _ => OnMenuKey();

            cameraKey = new InputAction("SwitchCamera", InputActionType.Button);
            cameraKey.AddBinding("<Keyboard>/v");
            cameraKey.AddBinding("<Gamepad>/select");
            cameraKey.performed += _ => { if (!friendsPanel.IsTyping) CameraSettings.Toggle(); };   // typing "v" in chat isn't a camera switch
            friendsKey = new InputAction("Friends", InputActionType.Button);
            friendsKey.AddBinding("<Keyboard>/f");
            // F is ignored while the pause menu or the character panel is open or chat has focus.
            // After toggling, ApplyInputMode frees or relocks the cursor to match the panel.
            friendsKey.performed += _ => { if (!menuOpen && !characterPanel.IsOpen && !friendsPanel.IsTyping) { friendsPanel.Toggle(); ApplyInputMode(); } };
            // CameraSettings is static, so OnDestroy removes this handler; otherwise the static
            // event would keep calling into the destroyed component.
            CameraSettings.Changed += OnCameraModeChanged;
        }

        void OnDestroy()
        {
            CameraSettings.Changed -= OnCameraModeChanged;
            menuKey?.Dispose();
            cameraKey?.Dispose();
            friendsKey?.Dispose();
            connection?.Dispose();
            foreach (var g in games) g.Dispose();
        }

        /// <summary>
        /// Shows the loading screen during the resume attempt. If resuming returns false or throws,
        /// the login screen is shown, and any error text stays visible there because ShowLogin does
        /// not hide loginError.
        /// </summary>
        async void Start()
        {
            Show(loadingScreen);
            try
            {
                if (await api.TryResumeAsync())
                    return;  // OnSignedIn moved us to the main screen and loaded everything
            }
            catch (Exception ex)
            {
                ShowError(loginError, ex);
            }
            ShowLogin();
        }

        /// <summary>
        /// Fetches the profile. A non-empty style is parsed; an empty one falls back to
        /// PlayerStyle.For(me.UserId).
        /// </summary>
        async Task LoadStyleAsync(int epoch)
        {
            var me = await api.GetMeAsync();
            // The session may have changed during the await; without this check the previous
            // account's style could be applied to the new one.
            if (epoch != sessionEpoch) return;
            savedStyle = me.Style;
            PlayerAvatar.SetMyStyle(me.Style.Length > 0 ? PlayerStyle.Parse(me.Style) : PlayerStyle.For(me.UserId));
        }

        /// <summary>
        /// Called from the character panel's Closed event. savedStyle is set only after the request
        /// succeeds, so a failed save is tried again the next time the panel closes, even with the
        /// same style.
        /// </summary>
        async void SaveStyle(string style)
        {
            if (!api.IsSignedIn || style == savedStyle) return;
            try { await api.SaveStyleAsync(style); savedStyle = style; }
            catch (Exception ex)
            {
                Debug.LogWarning("[Casino] Could not save the character: " + ex.Message);
                ShowWorldNotice("Your character couldn't be saved. " + ClientText.ErrorMessage(ex));
            }
        }

        /// <summary>
        /// Requires MyStyle, which LoadStyleAsync sets. The friends panel is closed first so that
        /// only one panel is ever open over the world.
        /// </summary>
        void OpenCharacter()
        {
            if (!api.IsSignedIn || PlayerAvatar.MyStyle == null) return;
            friendsPanel.Close();
            characterPanel.Open(PlayerAvatar.MyStyle);
            ApplyInputMode();
        }

        void Update()
        {
            characterPanel.Update();

            if (InWorld)
            {
                // Any overlay suspends every table. SetMenuOpen also sets Suspended, but this line
                // recomputes it every frame from all three overlays.
                var blocked = menuOpen || friendsPanel.IsOpen || characterPanel.IsOpen;
                // Going to a friend is only offered while no table has the cursor (Playing is
                // false).
                friendsPanel.CanGoTo = !Playing;
                foreach (var g in games)
                {
                    g.Suspended = blocked;
                    g.Update();
                }
                // The world pointer works only while a table is in play and no overlay covers it.
                WorldPointer.Update(Playing && !blocked);
                nameTags.Update();
                if (worldNotice.style.display == DisplayStyle.Flex && Time.unscaledTime > worldNoticeUntil)
                    worldNotice.style.display = DisplayStyle.None;

                // Catches changes in CursorFree that no handler reported, such as a table's
                // WantsCursor flipping, and applies each change once.
                if (CursorFree != cursorFree)
                    ApplyInputMode();
            }
            // The cursor lock can be released outside this code. While focused in the world with
            // nothing needing the cursor, this relocks it every frame.
            if (InWorld && !CursorFree && Application.isFocused && Cursor.lockState != CursorLockMode.Locked)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            // Polls every 5 seconds while the friends panel is open and every 15 otherwise. It
            // also runs outside the world when the panel is open.
            if (api.IsSignedIn && (InWorld || friendsPanel.IsOpen) && Time.unscaledTime >= nextFriendsPoll)
            {
                nextFriendsPoll = Time.unscaledTime + (friendsPanel.IsOpen ? 5f : 15f);
                PollFriends();
            }

            // The daily check below runs at most once per second, and only after a status has
            // loaded.
            if (daily == null || Time.unscaledTime < nextDailyTick) return;
            nextDailyTick = Time.unscaledTime + 1f;

            // Only a claimed bonus needs a reload at reset time; an unclaimed one just has its
            // text refreshed below. Clearing daily also stops this branch from firing every second
            // while the reload is in flight.
            if (daily.ClaimedToday && DateTimeOffset.UtcNow >= daily.NextResetAt)
            {
                daily = null;                     // it's tomorrow now: fetch and activate it
                // Not a user action, so it runs even while other work holds the busy count.
                RunMain(LoadDailyAsync, false);
                return;
            }
            dailyInfo.text = ClientText.DailyInfo(daily, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Reacts only when the window regains focus while the wallet screen is showing for a
        /// signed-in player.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            if (!focused || !onMainScreen || !api.IsSignedIn) return;
            RunMain(LoadBalanceAndDailyAsync, false);   // the window may have sat open until tomorrow
        }

        // ------------------------------------------------------------------ UI

        void BuildUi()
        {
            // Panel settings are built in code. The UI scales against 1920×1080 with match 0.5,
            // which blends width and height scaling on a log scale: at 1280×720 both ratios are
            // 2/3, so the scale is 2/3; at 3840×1080 the ratios 2 and 1 blend to about 1.41.
            var panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            panelSettings.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/CasinoTheme");
            panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            panelSettings.referenceResolution = new Vector2Int(1920, 1080);
            panelSettings.match = 0.5f;

            var go = new GameObject("UI");
            go.SetActive(false);                   // attach first, style applies when it's enabled
            go.transform.SetParent(transform, false);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panelSettings;
            doc.visualTreeAsset = Resources.Load<VisualTreeAsset>("UI/ClientShell");
            go.SetActive(true);

            // Every name queried from here on must exist in the ClientShell asset, because the
            // results are used directly.
            root = doc.rootVisualElement.Q("root");
            loadingScreen = root.Q("loading-screen");
            loadingText = root.Q<Label>("loading-text");

            loginScreen = root.Q("login-screen");
            mainScreen = root.Q("main-screen");
            worldScreen = root.Q("world-screen");
            worldMenu = root.Q("world-menu");
            worldHint = root.Q("world-hint");
            crosshair = root.Q("crosshair");
            enter = root.Q<Button>("enter");
            cameraFirst = root.Q<Button>("camera-first");
            cameraThird = root.Q<Button>("camera-third");
            resume = root.Q<Button>("resume");
            leave = root.Q<Button>("leave");
            // Each table player gets the world screen and the API client. This array is what
            // Update, SetMenuOpen, Playing and the enter and leave handlers loop over.
            games = new ITablePlay[]
            {
                new Tables.Play.BlackjackPlay(worldScreen, api),
                new Tables.Play.SlotsPlay(worldScreen, api),
                new Tables.Play.RoulettePlay(worldScreen, api),
                new Tables.Play.PokerPlay(worldScreen, api),
            };
            // One directory is shared by the name tags and the friends panel, so a single
            // PollFriends refresh serves both.
            friends = new Friends.FriendsDirectory(api);
            nameTags = new NameTags(worldScreen, friends);
            friendsPanel = new Friends.FriendsPanel(root, api, friends);
            friendsPanel.GoToRequested += GoTo;
            // A balance reported by the friends panel goes straight into the wallet label without
            // a reload.
            friendsPanel.BalanceChanged += b => balance.text = ClientText.Credits(b);
            friendsButton = root.Q<Button>("friends");
            characterPanel = new CharacterPanel(root);
            // Closing the character panel restores the input mode. The save that follows sends a
            // request only if the style differs from savedStyle.
            characterPanel.Closed += style =>
            {
                ApplyInputMode();
                SaveStyle(style.ToString());
            };
            root.Q<Button>("character").clicked += OpenCharacter;
            root.Q<Button>("world-character").clicked += () => { SetMenuOpen(false); OpenCharacter(); };   // same, from the pause menu
            // Ignores picking so the notice never swallows clicks meant for world UI underneath
            // it.
            worldNotice = new Label { pickingMode = PickingMode.Ignore };
            worldNotice.AddToClassList("world-notice");
            worldScreen.Add(worldNotice);

            tabLogin = root.Q<Button>("tab-login");
            tabRegister = root.Q<Button>("tab-register");
            username = root.Q<TextField>("username");
            password = root.Q<TextField>("password");
            passwordConfirm = root.Q<TextField>("password-confirm");
            remember = root.Q<Toggle>("remember");
            loginHint = root.Q<Label>("login-hint");
            loginError = root.Q<Label>("login-error");
            submit = root.Q<Button>("submit");

            playerName = root.Q<Label>("player-name");
            logout = root.Q<Button>("logout");
            balance = root.Q<Label>("balance");
            refresh = root.Q<Button>("refresh");
            dailyInfo = root.Q<Label>("daily-info");
            claim = root.Q<Button>("claim");
            mainError = root.Q<Label>("main-error");
            historyList = root.Q<ScrollView>("history-list");
            loadMore = root.Q<Button>("load-more");

            username.maxLength = UsernameRules.MaxLength;
            password.isPasswordField = true;
            passwordConfirm.isPasswordField = true;
            remember.value = true;

            tabLogin.clicked += () => SetRegisterMode(false);
            tabRegister.clicked += () => SetRegisterMode(true);
            submit.clicked += Submit;
            // TrickleDown lets the handler see Enter before the text field itself handles the key,
            // so Enter in either password field submits the form.
            password.RegisterCallback<KeyDownEvent>(SubmitOnEnter, TrickleDown.TrickleDown);
            passwordConfirm.RegisterCallback<KeyDownEvent>(SubmitOnEnter, TrickleDown.TrickleDown);

            logout.clicked += Logout;
            // User actions pass true, so clicks are ignored while any other load or submit is
            // running.
            refresh.clicked += () => RunMain(LoadEverythingAsync, true);
            claim.clicked += () => RunMain(ClaimDailyAsync, true);
            loadMore.clicked += () => RunMain(LoadMoreHistoryAsync, true);
            enter.clicked += EnterWorld;
            cameraFirst.clicked += () => CameraSettings.Mode = CameraMode.FirstPerson;
            cameraThird.clicked += () => CameraSettings.Mode = CameraMode.ThirdPerson;
            resume.clicked += () => SetMenuOpen(false);
            // A single trickle-down handler on root plays the click sound for every button under
            // it, including buttons added later.
            root.RegisterCallback<ClickEvent>(e => { if (e.target is Button) CasinoAudio.Click(); }, TrickleDown.TrickleDown);

            var musicVolume = root.Q<Slider>("music-volume");
            var effectsVolume = root.Q<Slider>("effects-volume");
            musicVolume.value = CasinoAudio.MusicVolume;
            effectsVolume.value = CasinoAudio.EffectsVolume;
            musicVolume.RegisterValueChangedCallback(e => CasinoAudio.MusicVolume = e.newValue);
            effectsVolume.RegisterValueChangedCallback(e => CasinoAudio.EffectsVolume = e.newValue);
            leave.clicked += () => connection?.Leave();          // the rest follows from OnLeftWorld
            // Every button with the "quit" class gets the same handler, wherever it sits in the
            // layout.
            foreach (var quit in root.Query<Button>(className: "quit").ToList())
                quit.clicked += Quit;

            // Opening the panel from the button pushes the next poll 5 seconds out.
            friendsButton.clicked += () => { friendsPanel.Toggle(); nextFriendsPoll = Time.unscaledTime + 5f; };
            // Brings the login tabs and the camera buttons into their starting state.
            SetRegisterMode(false);
            OnCameraModeChanged(CameraSettings.Mode);
        }

        void Quit()
        {
            connection?.Leave();
            Application.Quit();
        }

        /// <summary>
        /// Creates an EventSystem with the Input System UI module only when the scene has none, and
        /// keeps it across scene loads.
        /// </summary>
        static void EnsureEventSystem()
        {
            if (FindAnyObjectByType<UnityEngine.EventSystems.EventSystem>() != null) return;
            var go = new GameObject("EventSystem");
            DontDestroyOnLoad(go);
            go.AddComponent<UnityEngine.EventSystems.EventSystem>();
            go.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
        }

        /// <summary>
        /// Exactly one of the four screens is displayed. The root gets "root--world" only on the
        /// world screen, and leaving that screen closes the pause menu.
        /// </summary>
        void Show(VisualElement screen)
        {
            foreach (var s in new[] { loadingScreen, loginScreen, mainScreen, worldScreen })
                s.style.display = s == screen ? DisplayStyle.Flex : DisplayStyle.None;
            onMainScreen = screen == mainScreen;
            root.EnableInClassList("root--world", screen == worldScreen);
            if (screen != worldScreen) SetMenuOpen(false);
        }

        void ShowLoading(string text)
        {
            loadingText.text = text;
            Show(loadingScreen);
        }

        static void ShowError(Label label, Exception error) => ShowError(label, ClientText.ErrorMessage(error));

        static void ShowError(Label label, string message)
        {
            label.text = message;
            label.style.display = DisplayStyle.Flex;
        }

        static void HideError(Label label) => label.style.display = DisplayStyle.None;

        bool Busy => busyCount > 0;

        /// <summary>
        /// Calls must be paired, which is why every caller decrements in a finally block. For
        /// example, two overlapping loads raise the count to 2; when the first finishes the count
        /// is 1 and the buttons stay disabled.
        /// </summary>
        void SetBusy(bool value)
        {
            busyCount += value ? 1 : -1;
            foreach (var button in new[] { submit, refresh, claim, loadMore, logout, enter })
                button.SetEnabled(!Busy);
            // never re-enable the daily button over a "claimed" label
            if (!Busy && daily != null) claim.SetEnabled(!daily.ClaimedToday);
        }

        // --------------------------------------------------------------- login

        void ShowLogin()
        {
            // Password fields are wiped every time login is shown; the username is kept.
            password.value = "";
            passwordConfirm.value = "";
            Show(loginScreen);
            username.Focus();
        }

        void SetRegisterMode(bool register)
        {
            registerMode = register;
            tabLogin.EnableInClassList("tab--active", !register);
            tabRegister.EnableInClassList("tab--active", register);
            passwordConfirm.style.display = register ? DisplayStyle.Flex : DisplayStyle.None;
            loginHint.style.display = register ? DisplayStyle.Flex : DisplayStyle.None;
            loginHint.text = ClientText.UsernameHint + " Passwords need at least " + PasswordRules.MinLength + " characters. Usernames can't be changed later.";
            submit.text = register ? "Create account" : "Log in";
            HideError(loginError);
        }

        void SubmitOnEnter(KeyDownEvent e)
        {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Submit();
        }

        /// <summary>
        /// Checks run before SetBusy. Registration uses ValidateRegistration, which returns null
        /// when the input is acceptable; login only requires both fields to be non-empty.
        /// </summary>
        async void Submit()
        {
            if (Busy) return;
            var name = username.value.Trim();

            if (registerMode)
            {
                var message = ClientText.ValidateRegistration(name, password.value, passwordConfirm.value);
                if (message != null) { ShowError(loginError, message); return; }
            }
            else if (name.Length == 0 || password.value.Length == 0)
            {
                ShowError(loginError, "Enter your username and password.");
                return;
            }

            HideError(loginError);
            SetBusy(true);
            try
            {
                // Set before the request so the API client knows whether to keep the new tokens.
                api.RememberMe = remember.value;
                if (registerMode)
                    await api.RegisterAsync(name, password.value);
                else
                    await api.LoginAsync(name, password.value);
                // OnSignedIn moves to the main screen.
            }
            catch (Exception ex)
            {
                ShowError(loginError, ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        // ----------------------------------------------------------- main screen

        void OnSignedIn(AuthResponse session)
        {
            sessionEpoch++;                      // fresh epoch: nothing from the old session may land
            // Placeholders replace the previous account's data before the load starts. The load is
            // not a user action, so it runs even while Submit still holds the busy count.
            playerName.text = session.Username;
            balance.text = "–";
            dailyInfo.text = "–";
            daily = null;
            historyList.Clear();
            historyCursor = null;
            loadMore.style.display = DisplayStyle.None;
            HideError(mainError);
            Show(mainScreen);
            RunMain(LoadEverythingAsync);
        }

        void OnSignedOut()
        {
            sessionEpoch++;                      // anything still in flight is from before the switch
            // Clearing daily stops Update's countdown. Leaving the world means a following
            // OnLeftWorld sees IsSignedIn false and leaves the login screen in place.
            daily = null;
            friends.Clear();
            friendsPanel.Reset();
            characterPanel.Close();
            PlayerAvatar.SetMyStyle(null);
            connection?.Leave();
            ShowLogin();
        }

        /// <summary>
        /// Logout never changes the screen itself; the login screen comes from OnSignedOut when the
        /// API client raises SignedOut.
        /// </summary>
        async void Logout()
        {
            if (Busy) return;
            connection?.Leave();
            SetBusy(true);
            try { await api.LogoutAsync(); }
            catch (Exception ex) { Debug.LogWarning("[Casino] Logout request failed (session is cleared locally anyway): " + ex.Message); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Changed only by OnEnteredWorld and OnLeftWorld.
        /// </summary>
        bool InWorld { get; set; }

        /// <summary>
        /// Shows the loading screen during the connection attempt. On failure it returns to the
        /// wallet screen only if the player is still signed in; otherwise the login screen put up
        /// by OnSignedOut stays.
        /// </summary>
        async void EnterWorld()
        {
            if (Busy) return;
            if (connection == null)
            {
                ShowError(mainError, "This build can't connect: the scene has no NetworkManager.");
                return;
            }
            HideError(mainError);
            SetBusy(true);
            ShowLoading("Entering the casino…");
            try
            {
                await connection.ConnectAsync();   // everything else arrives through OnEnteredWorld
            }
            catch (Exception ex)
            {
                if (api.IsSignedIn)
                {
                    Show(mainScreen);
                    ShowError(mainError, ex);
                }
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Turns on the world keys and table players. nextFriendsPoll is reset to 0 so friends load
        /// on the next frame.
        /// </summary>
        void OnEnteredWorld()
        {
            InWorld = true;
            sound.InWorld = true;
            Show(worldScreen);
            SetMenuOpen(false);
            menuKey.Enable();
            cameraKey.Enable();
            friendsKey.Enable();
            foreach (var g in games) g.Activate();
            friendsPanel.Close();
            worldNotice.style.display = DisplayStyle.None;
            nextFriendsPoll = 0f;
            ApplyInputMode();
        }

        /// <summary>
        /// Undoes OnEnteredWorld. A non-null message is shown as an error after RunMain starts;
        /// RunMain hides mainError before its first await, so calling ShowError earlier would have
        /// the message wiped.
        /// </summary>
        void OnLeftWorld(string message)
        {
            InWorld = false;
            characterPanel.Close();
            sound.InWorld = false;
            menuKey.Disable();
            cameraKey.Disable();
            friendsKey.Disable();
            foreach (var g in games) g.Deactivate();
            nameTags.Clear();
            friendsPanel.CanGoTo = false;
            friendsPanel.Close();
            SetMenuOpen(false);

            if (!api.IsSignedIn) return;   // OnSignedOut put the login screen up already
            Show(mainScreen);
            RunMain(LoadBalanceAndDailyAsync);
            if (message != null) ShowError(mainError, message);
        }

        /// <summary>
        /// Esc closes the character panel first, then the friends panel, and only then toggles the
        /// pause menu.
        /// </summary>
        void OnMenuKey()
        {
            if (characterPanel.IsOpen) { characterPanel.Close(); return; }
            if (friendsPanel.IsOpen) { friendsPanel.Close(); ApplyInputMode(); return; }   // Esc backs out of the panel
            SetMenuOpen(!menuOpen);
        }

        /// <summary>
        /// Fire-and-forget: a failed refresh is only logged, and the next poll tries again.
        /// </summary>
        async void PollFriends()
        {
            try { await friends.RefreshAsync(); }
            catch (Exception ex) { Debug.LogWarning("[Casino] Could not load friends: " + ex.Message); }
        }

        /// <summary>
        /// Needs both the local player's controller and the friend's body in the scene; if either
        /// is missing it shows a message and does nothing.
        /// </summary>
        void GoTo(FriendDto friend)
        {
            var local = CasinoPlayer.Local;
            var controller = local != null ? local.GetComponent<LocalPlayerController>() : null;
            var body = CasinoPlayer.Find(friend.UserId);
            if (controller == null || body == null)
            {
                friendsPanel.ShowMessage("Can't find " + friend.Username + " in the casino right now.", error: true);
                return;
            }

            // Blackjack seats store the user id as a string, so the id is formatted with "N" for
            // that comparison; the other tables are asked with the id itself.
            var seatId = friend.UserId.ToString("N");
            // Tables are searched in the order blackjack, slots, roulette, poker, and the first
            // match wins. The result is null when the friend is not seated anywhere.
            var seatedOn =
                BlackjackTable.Spawned.FirstOrDefault(t => t.State.Seats.Any(s => s.UserId == seatId)) as ICasinoTable
                ?? SlotMachine.Spawned.FirstOrDefault(m => m.IsSeated(friend.UserId)) as ICasinoTable
                ?? RouletteTable.Spawned.FirstOrDefault(t => t.IsSeated(friend.UserId)) as ICasinoTable
                ?? PokerTable.Spawned.FirstOrDefault(t => t.IsSeated(friend.UserId));
            Vector3 friendPosition = body.transform.position;
            float friendHeading = body.transform.eulerAngles.y;
            // The friend's table position, when there is one, is passed so VisitSpot can choose
            // the spot relative to the table; it also returns the heading to face.
            var spot = CasinoWorld.VisitSpot(friendPosition, friendHeading,
                seatedOn?.transform.position, out var heading);
            controller.Teleport(spot, heading);
            friendsPanel.Close();
            ApplyInputMode();
            ShowWorldNotice(seatedOn != null
                ? "You're with " + friend.Username + " at " + seatedOn.DisplayName + "."
                : "You're with " + friend.Username + ".");
        }

        void ShowWorldNotice(string text)
        {
            worldNotice.text = text;
            worldNotice.style.display = DisplayStyle.Flex;
            worldNoticeUntil = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// The menu can only open while in the world. Suspended applies at once here, and Update
        /// recomputes it on the next frame.
        /// </summary>
        void SetMenuOpen(bool open)
        {
            menuOpen = open && InWorld;
            worldMenu.style.display = menuOpen ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var g in games) g.Suspended = menuOpen;
            ApplyInputMode();
        }

        /// <summary>
        /// The cursor is freed while the pause menu, friends panel or character panel is open, or
        /// while any table wants it.
        /// </summary>
        bool CursorFree => menuOpen || (friendsPanel != null && friendsPanel.IsOpen) || (characterPanel != null && characterPanel.IsOpen) || Playing;

        bool Playing => games.Any(g => g.WantsCursor);

        /// <summary>
        /// Player movement, the hint and the crosshair all follow cursorFree, and the cursor is
        /// locked only inside the world.
        /// </summary>
        void ApplyInputMode()
        {
            cursorFree = CursorFree;
            worldHint.style.display = cursorFree ? DisplayStyle.None : DisplayStyle.Flex;
            crosshair.style.display = cursorFree ? DisplayStyle.None : DisplayStyle.Flex;
            LocalPlayerController.InputEnabled = !cursorFree;

            var wantsLock = InWorld && !cursorFree;
            Cursor.lockState = wantsLock ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !wantsLock;
        }

        void OnCameraModeChanged(CameraMode mode)
        {
            cameraFirst.EnableInClassList("tab--active", mode == CameraMode.FirstPerson);
            cameraThird.EnableInClassList("tab--active", mode == CameraMode.ThirdPerson);
        }

        /// <summary>
        /// The epoch is captured before any await. An ApiException after sign-out is shown on the
        /// login screen. Other errors are shown only if the session hasn't changed, so a stale
        /// failure never lands on a new account's screen.
        /// </summary>
        async void RunMain(Func<int, Task> action, bool userAction = false)
        {
            if (userAction && Busy) return;
            var epoch = sessionEpoch;
            HideError(mainError);
            SetBusy(true);
            try { await action(epoch); }
            catch (ApiException ex) when (!api.IsSignedIn)
            {
                ShowError(loginError, ex);         // the session ended underneath us
            }
            catch (Exception ex)
            {
                if (epoch == sessionEpoch)
                    ShowError(mainError, ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Runs in sequence: style, then wallet and daily, then history. A failure stops the
        /// remaining steps and reaches RunMain.
        /// </summary>
        async Task LoadEverythingAsync(int epoch)
        {
            await LoadStyleAsync(epoch);
            await LoadBalanceAndDailyAsync(epoch);
            await LoadFirstHistoryPageAsync(epoch);
        }

        async Task LoadBalanceAndDailyAsync(int epoch)
        {
            var wallet = await api.GetWalletAsync();
            if (epoch != sessionEpoch) return;
            balance.text = ClientText.Credits(wallet.Balance);
            await LoadDailyAsync(epoch);
        }

        async Task LoadDailyAsync(int epoch)
        {
            var status = await api.GetDailyStatusAsync();
            if (epoch != sessionEpoch) return;
            daily = status;
            dailyInfo.text = ClientText.DailyInfo(status, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// An "already claimed" error is absorbed and followed by the same reloads as a success;
        /// any other error propagates to RunMain.
        /// </summary>
        async Task ClaimDailyAsync(int epoch)
        {
            try
            {
                var result = await api.ClaimDailyAsync();
                if (epoch != sessionEpoch) return;
                balance.text = ClientText.Credits(result.Balance);
            }
            catch (ApiException ex) when (ex.Code == ErrorCodes.DailyAlreadyClaimed)
            {
                // another client got here first; fall through and refresh the truth
            }
            await LoadBalanceAndDailyAsync(epoch);
            await LoadFirstHistoryPageAsync(epoch);
        }

        async Task LoadFirstHistoryPageAsync(int epoch)
        {
            var page = await api.GetWalletHistoryAsync();
            if (epoch != sessionEpoch) return;
            historyList.Clear();       // only once a page is in hand, so a failed reload keeps what was there
            AppendHistory(page);
        }

        /// <summary>
        /// Does nothing when there is no next page.
        /// </summary>
        async Task LoadMoreHistoryAsync(int epoch)
        {
            if (historyCursor == null) return;
            var page = await api.GetWalletHistoryAsync(historyCursor);
            if (epoch != sessionEpoch) return;
            AppendHistory(page);
        }

        /// <summary>
        /// Pages are appended in order. The placeholder is added only when the list is still empty
        /// after adding, which in practice means an empty first page.
        /// </summary>
        void AppendHistory(WalletHistoryPage page)
        {
            foreach (var entry in page.Entries)
                historyList.Add(HistoryRow(entry));
            if (historyList.childCount == 0)
            {
                var empty = new Label("No transactions yet.");
                empty.AddToClassList("muted");
                historyList.Add(empty);
            }
            historyCursor = page.NextCursor;
            loadMore.style.display = historyCursor != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Builds one row of four cells. A zero amount gets the positive style.
        /// </summary>
        static VisualElement HistoryRow(WalletHistoryEntry entry)
        {
            var row = new VisualElement();
            row.AddToClassList("history-row");
            row.Add(Cell(ClientText.HistoryTime(entry.CreatedAt), "col-when"));
            row.Add(Cell(ClientText.HistoryDescription(entry), "col-what"));
            var amount = Cell(ClientText.SignedCredits(entry.Amount), "col-amount");
            amount.AddToClassList(entry.Amount >= 0 ? "amount-positive" : "amount-negative");
            row.Add(amount);
            row.Add(Cell(ClientText.Credits(entry.BalanceAfter), "col-balance"));
            return row;
        }

        static Label Cell(string text, string columnClass)
        {
            var label = new Label(text);
            label.AddToClassList(columnClass);
            return label;
        }
    }
}
