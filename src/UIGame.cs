/*
 * Runs the in-game HUD as a singleton loaded under UIManager's main container, so UIManager must
 * be loaded first. Init wires the jump, appearance, curved-view and logout buttons to GameEntry
 * and CameraController. Init also decides whether the joystick and jump button show. Other code
 * polls MoveInput and ConsumeJumpPressed for player input.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class UIGame : AddressableInstance<UIGame>
{
    [SerializeField] private bool forceShowJoystick;
    [SerializeField] private MobileJoystick joystick;
    [SerializeField] private Button btnJump;
    [SerializeField] private Button btnSelectAppearance;
    [SerializeField] private Button btnToggleCurvedView;
    [SerializeField] private Button btnLogout;
    private bool jumpPressed;

    protected override Transform Parent => UIManager.Instance.mainContainer;

    /// <summary>
    /// A hidden joystick reports no movement, so leftover joystick values have no effect on
    /// desktop.
    /// </summary>
    public Vector2 MoveInput => joystick.gameObject.activeInHierarchy ? joystick.Value : Vector2.zero;

    public void Init()
    {
        // Each listener list is cleared before adding, so calling Init again does not stack
        // duplicate handlers.
        InitMobile();

        btnSelectAppearance.onClick.RemoveAllListeners();
        btnSelectAppearance.onClick.AddListener(GameEntry.Instance.OpenAppearanceEditor);
        btnJump.onClick.RemoveAllListeners();
        btnJump.onClick.AddListener(() => jumpPressed = true);
        btnToggleCurvedView.onClick.RemoveAllListeners();
        btnToggleCurvedView.onClick.AddListener(ToggleCurvedView);
        btnLogout.onClick.RemoveAllListeners();
        btnLogout.onClick.AddListener(ReturnToLogin);
    }

    /// <summary>
    /// Read-and-clear latch: one button press yields true for exactly one poll, however many frames
    /// pass before it is read.
    /// </summary>
    public bool ConsumeJumpPressed()
    {
        bool pressed = jumpPressed;
        jumpPressed = false;
        return pressed;
    }

    private static void ReturnToLogin()
    {
        GameEntry.Instance.ReturnToLogin();
    }

    public static void ToggleCurvedView()
    {
        CameraController.Instance.ToggleCurvedView();
    }

    private void InitMobile()
    {
        // forceShowJoystick shows the touch controls on desktop, but the return below keeps
        // desktop screen settings untouched.
        bool useMobileControls = Application.isMobilePlatform || forceShowJoystick;
        joystick.gameObject.SetActive(useMobileControls);
        btnJump.gameObject.SetActive(useMobileControls);

        if (!Application.isMobilePlatform) return;

        Input.multiTouchEnabled = true;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Screen.autorotateToPortrait = false;
        Screen.autorotateToPortraitUpsideDown = false;
        Screen.autorotateToLandscapeLeft = true;
        Screen.autorotateToLandscapeRight = true;
        Screen.orientation = ScreenOrientation.AutoRotation;
    }
}
