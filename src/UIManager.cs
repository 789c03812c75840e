/*
 * Drives the client's connect menu and flight HUD as one scene instance reached through Singleton.
 * The connect button hides the connect panel, shows the HUD and starts a connection through
 * NetworkManager. SendName then sends the typed username and chosen team as one reliable message.
 * Each frame the team swatch is tinted from the selected team and, once localplayer is set, the
 * HUD text, health bar and two aim cursors are refreshed from that player. BackToMain puts the
 * connect panel back.
 */
using UnityEngine;
using UnityEngine.UI;
using RiptideNetworking;



public class UIManager : MonoBehaviour
{
    //Singleton code
    private static UIManager _singleton;
    public static UIManager Singleton
    {
        get => _singleton;
        // A second instance assigned here has its component destroyed instead of replacing the
        // first; assigning the same instance again does nothing.
        private set
        {
            if (_singleton == null)
            {
                _singleton = value;
            }
            else if (_singleton != value)
            {
                Debug.Log($"{nameof(UIManager)} instance already exists, destroying duplicate!");
                Destroy(value);
            }
        }
    }


    [Header("Connect")]
    [SerializeField] private GameObject connectUI;
    [SerializeField] private GameObject HudUI;
    [SerializeField] private InputField usernameFelid;
    [SerializeField] private bool selectedTeam; //false = red, true = blue
    public RawImage teamDisplay;
    /// <summary>
    /// Stays null until something sets it, and while null Update skips the HUD refresh.
    /// </summary>
    [HideInInspector] public Player localplayer;

    [Header("Gameplay")]
    public Text Speed;
    public Text Alt;
    public Text throttle;
    public Text Ammo;
    public Slider Health;
    public Image HealthBarColor;
    public Transform Cursor;
    public Transform MouseCursor;

    private void Update()
    {
        if (selectedTeam == false) //red
        {
            teamDisplay.color = Color.red;
        }
        else //blue
        {
            teamDisplay.color = Color.blue;
        }

        if (localplayer != null) { UpdateHud(localplayer); }


    }

    private void Awake()
    {
        Singleton = this;
        // This runs once at Awake, so the health bar is tinted only if localplayer is already set
        // by then.
        if (localplayer != null)
        {
            //change your own healthbar to your team colour
            if (localplayer.team) //blue
            {
                HealthBarColor.color = Color.blue;
            }
            else //red
            {
                HealthBarColor.color = Color.red;
            }
        }
    }

    public void UpdateHud(Player player)
    {
        // Throttle is shown as a fraction of 100, so 0.75 displays as 75 %, and every value is
        // rounded first.
        Speed.text = Mathf.Round(player.speed).ToString() + " KPH";
        throttle.text = Mathf.Round(player.throttle * 100).ToString() + " %";
        Alt.text = Mathf.Round(player.alt).ToString() + " M";
        Health.value = player.health;
        Ammo.text = player.ammo.ToString() + " RND";

        //Checks if the aim point is within the camera first
        Vector3 AimPos = Camera.main.WorldToViewportPoint(localplayer.AimPoint.position);
        Vector3 MouseAimPos = Camera.main.WorldToViewportPoint(localplayer.GetComponent<PlayerController>().MouseAimPos.position);

        // Both cursors start hidden, so each one shows only when its own check below passes.
        Cursor.gameObject.SetActive(false);
        MouseCursor.gameObject.SetActive(false);

        //if in viewframe then turn on
        if (AimPos.x > 0 && AimPos.x < 1 && AimPos.y > 0 && AimPos.y < 1 && AimPos.z > 0)
        {
            Cursor.gameObject.SetActive(true);
        }

        //if in viewframe then turn on
        if (MouseAimPos.x > 0 && MouseAimPos.x < 1 && MouseAimPos.y > 0 && MouseAimPos.y < 1 && MouseAimPos.z > 0)
        {
            MouseCursor.gameObject.SetActive(true);
        }

        //move aims to points
        Cursor.position = Camera.main.WorldToScreenPoint(localplayer.AimPoint.position);
        MouseCursor.position = Camera.main.WorldToScreenPoint(localplayer.GetComponent<PlayerController>().MouseAimPos.position);
    }

    public void ConnectClicked()
    {
        // The username field stays locked until BackToMain unlocks it.
        usernameFelid.interactable = false;
        connectUI.SetActive(false);
        HudUI.SetActive(true);
        NetworkManager.Singleton.Connect();

    }

    //called when team changed
    public void ChangeTeam(bool value)
    {
        //true == blue
        //false == red

        selectedTeam = value;
    }

    public void BackToMain()
    {
        usernameFelid.interactable = true;
        connectUI.SetActive(true);
        HudUI.SetActive(false);
    }

    public void SendName()
    {
        // The string is added before the bool, so the receiver must read the username first and
        // then the team, where false is red and true is blue.
        Message message = Message.Create(MessageSendMode.reliable, ClientToServerId.name);
        message.AddString(usernameFelid.text);
        message.AddBool(selectedTeam);

        NetworkManager.Singleton.Client.Send(message);
    }
}
