// Stand-in for Valheim's game assembly (assembly_valheim): MessageHud, the centre and top-left messages.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private static MessageHud m_instance;
    public static MessageHud instance => m_instance;

    public TMP_Text m_messageText, m_messageCenterText;
    public Image m_messageIcon;
    public float m_messageDuration = 4f, m_centerDuration = 3f;
    public string m_lastCenterMessage = "", m_lastTopLeftMessage = "";
    private readonly List<string> m_topLeft = new List<string>();
    private float m_topLeftTimer, m_centerTimer;

    private void Awake()
    {
        m_instance = this;
        // When no texts are assigned, this stub creates its own top-left text, icon and centre
        // text, while the game's MessageHud has them set in its prefab.
        if (m_messageText == null)
        {
            m_messageText = StubUI.Text("TopLeftMessage", transform, "", 20, -200, 600, 160, 0, 1);
            ((RectTransform)m_messageText.transform).pivot = new Vector2(0, 1);
            m_messageText.alignment = TextAlignmentOptions.TopLeft;
            m_messageIcon = StubUI.Img("Icon", m_messageText.transform, -24, -12, 24, 24, 0, 1);
            m_messageCenterText = StubUI.Text("CenterMessage", transform, "", 0, 200, 1000, 60, 0.5f, 0.5f, 28);
        }
        m_messageIcon.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (Hud.IsUserHidden()) return;
        text = StubUI.Loc(text);
        if (amount > 1) text = text + " x" + amount;
        if (type == MessageType.Center)
        {
            m_lastCenterMessage = text;
            m_messageCenterText.text = text;
            m_centerTimer = m_centerDuration;
            return;
        }
        m_lastTopLeftMessage = text;
        m_topLeft.Add(text);
        if (m_topLeft.Count > 4) m_topLeft.RemoveAt(0);
        m_messageText.text = string.Join("\n", m_topLeft);
        m_messageIcon.sprite = icon;
        m_messageIcon.gameObject.SetActive(icon != null);
        m_topLeftTimer = m_messageDuration;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_centerTimer > 0f && (m_centerTimer -= dt) <= 0f) m_messageCenterText.text = "";
        if (m_topLeftTimer > 0f && (m_topLeftTimer -= dt) <= 0f)
        {
            m_topLeft.Clear();
            m_messageText.text = "";
            m_messageIcon.gameObject.SetActive(false);
        }
    }
}
