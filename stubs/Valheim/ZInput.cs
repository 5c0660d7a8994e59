// Stand-in for Valheim's game assembly (assembly_valheim): ZInput, the game's named buttons mapped onto Unity's Input.
using System.Collections.Generic;
using UnityEngine;

public partial class ZInput
{
    static ZInput s_instance;
    public static ZInput instance => s_instance ?? (s_instance = new ZInput());
    static readonly Dictionary<string, int> s_reset = new Dictionary<string, int>();
    /// <summary>
    /// Each name maps to one fixed KeyCode in this stub, while the game's ZInput holds bindings
    /// that players can change in its settings.
    /// </summary>
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Inventory"] = KeyCode.Tab, ["JoyButtonB"] = KeyCode.JoystickButton1, ["JoyButtonA"] = KeyCode.JoystickButton0,
        ["JoyButtonX"] = KeyCode.JoystickButton2, ["JoyButtonY"] = KeyCode.JoystickButton3, ["JoyStart"] = KeyCode.JoystickButton7,
        ["Use"] = KeyCode.E, ["Map"] = KeyCode.M, ["Hide"] = KeyCode.R, ["GPower"] = KeyCode.F, ["Jump"] = KeyCode.Space,
        ["Crouch"] = KeyCode.LeftControl, ["Run"] = KeyCode.LeftShift, ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S,
        ["Left"] = KeyCode.A, ["Right"] = KeyCode.D, ["Attack"] = KeyCode.Mouse0, ["Block"] = KeyCode.Mouse1, ["Sit"] = KeyCode.X,
        ["AutoRun"] = KeyCode.Q, ["Chat"] = KeyCode.Return, ["Console"] = KeyCode.F5, ["Menu"] = KeyCode.Escape,
        ["Hotbar1"] = KeyCode.Alpha1, ["Hotbar2"] = KeyCode.Alpha2, ["Hotbar3"] = KeyCode.Alpha3, ["Hotbar4"] = KeyCode.Alpha4,
        ["Hotbar5"] = KeyCode.Alpha5, ["Hotbar6"] = KeyCode.Alpha6, ["Hotbar7"] = KeyCode.Alpha7, ["Hotbar8"] = KeyCode.Alpha8,
    };

    static bool WasReset(string name) => s_reset.TryGetValue(name, out int f) && f == Time.frameCount;
    static bool Key(string name, out KeyCode key) => s_buttons.TryGetValue(name, out key);

    public static bool GetButtonDown(string name) => Key(name, out var k) && !WasReset(name) && Input.GetKeyDown(k);
    public static bool GetButton(string name) => Key(name, out var k) && !WasReset(name) && Input.GetKey(k);
    public static void ResetButtonStatus(string name) { s_reset[name] = Time.frameCount; }
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static Vector3 mousePosition => Input.mousePosition;
    public static string GetBoundKeyString(string name, bool emptyNoKeyString = false) => Key(name, out var k) ? k.ToString() : emptyNoKeyString ? "" : "-";
}
