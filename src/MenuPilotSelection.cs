/*
 * Runs the pilot selection screen, where up to PlayerNumberMax players join, pick a ship on their
 * own panel and confirm. On enable every Rewired player is reset and all joysticks go to the
 * system player, whose Assignment maps carry the join action. Each join gives a controller to the
 * lowest free player id and hooks Submit, Cancel and Horizontal handlers on that player. Ready ids
 * collect in m_playerReadyId, and once their count equals m_joinedPlayerCount, Update calls
 * OnValidate, which hands OnComplete one ship index per player in id order. Controller events
 * change assignments and flag a panel redraw for the next Update; losing player 0's pad leads back
 * through OnCancel.
 */
using System;
using System.Collections.Generic;
using Rewired;
using UnityEngine;

public class MenuPilotSelection : MonoBehaviour
{
    /// <summary>
    /// Receives one ship definition index per ready player, ordered by player id.
    /// </summary>
    public delegate void PilotSelectionCompleteAction(int[] PlayerShipDefinitionIndex);

#pragma warning disable 0414
    /// <summary>
    /// Counts joined players; a join takes the lowest Rewired player id no playing player holds.
    /// </summary>
    private int m_joinedPlayerCount;
    /// <summary>
    /// Ids of joysticks handed from the system player to a game player; connect events skip these
    /// ids, and disconnect events use them to find the player to release.
    /// </summary>
    private List<int> m_assignedJoysticks;
    /// <summary>
    /// Set by a keyboard join and cleared in OnEnable.
    /// </summary>
    private bool m_isKeyboardAssigned;
#pragma warning restore 0414

    /// <summary>
    /// Set by controller events so that the panels are redrawn in the next Update instead of inside
    /// the Rewired callback.
    /// </summary>
    private bool m_requestRefreshContentNextUpdate;

    /// <summary>
    /// Indexed by Rewired player id in RefreshContent for every player GetPlayers returns, so it
    /// needs an entry for each of those ids.
    /// </summary>
    [SerializeField]
    private List<MenuPilotSelectionPlayerPanel> m_playerPanel = new List<MenuPilotSelectionPlayerPanel>();
    /// <summary>
    /// Caps joins in AssignNextPlayer and decides in OnEnable how many panels are shown; it must be
    /// set before the component is enabled for the panel count to follow it.
    /// </summary>
    private int m_playerNumberMax = 4;
    /// <summary>
    /// Ids of players who pressed Submit; when its count equals m_joinedPlayerCount, the selection
    /// ends.
    /// </summary>
    private List<int> m_playerReadyId = new List<int>();

    /// <summary>
    /// Called from OnValidate with the ship indices; nothing completes while it is null.
    /// </summary>
    public PilotSelectionCompleteAction OnComplete { private get; set; }
    /// <summary>
    /// Called by OnBack; while it is null, OnBack does nothing, not even the input reset.
    /// </summary>
    public Action OnCancel { private get; set; }

    public int PlayerNumberMax { private get { return this.m_playerNumberMax; } set { this.m_playerNumberMax = value; } }

    /// <summary>
    /// Subscribes to controller events here, and OnDisable does not remove them, so joystick
    /// connects and disconnects are still handled while the component is disabled; it also creates
    /// the lists that OnEnable clears.
    /// </summary>
    private void Awake()
    {
        ReInput.ControllerConnectedEvent += this.OnControllerConnected;
        ReInput.ControllerPreDisconnectEvent += this.OnControllerDisconnected;

        this.m_assignedJoysticks = new List<int>();
        this.m_playerReadyId = new List<int>();
    }

    /// <summary>
    /// Returns the screen to its empty state: no joined or ready players, every playing player
    /// released with its joysticks cleared, every joystick held by the system player, and only the
    /// system player's Assignment maps enabled.
    /// </summary>
    private void OnEnable()
    {
        if (this.m_assignedJoysticks.Count > 0)
        {
            this.m_assignedJoysticks.Clear();
        }
        if (this.m_playerReadyId.Count > 0)
        {
            this.m_playerReadyId.Clear();
        }
        this.m_joinedPlayerCount = 0;
        this.m_requestRefreshContentNextUpdate = false;
        this.m_isKeyboardAssigned = false;

        // Enable input from keyboard and mouse
        ReInput.controllers.keyboardEnabled = true;
        ReInput.players.GetSystemPlayer().controllers.hasMouse = true;

        // Reset players
        foreach (Player player in ReInput.players.GetPlayers(false))
        {
            if (player.isPlaying)
            {
                player.isPlaying = false;
                player.controllers.maps.SetAllMapsEnabled(false);
                player.controllers.ClearControllersOfType<Joystick>();
            }
        }

        // Re-assign joysticks
        foreach (Joystick joystick in ReInput.controllers.Joysticks)
        {
            // The true argument removes the joystick from any other player, so after this loop the
            // system player holds every connected pad.
            ReInput.players.GetSystemPlayer().controllers.AddController<Joystick>(joystick.id, true);
        }

        // Add join game inputs to system player
        ReInput.players.GetSystemPlayer().controllers.maps.SetAllMapsEnabled(false);
        ReInput.players.GetSystemPlayer().controllers.maps.SetMapsEnabled(true, RewiredMaps.Assignment);
        // Listens for a release of Assignment_JoinGame; the handler then asks which controllers
        // sent that action.
        ReInput.players.GetSystemPlayer().AddInputEventDelegate(OnJoinGameRequest, UpdateLoopType.Update, InputActionEventType.ButtonJustReleased, RewiredActions.Assignment_JoinGame);

        // Initialize panels
        for (int i = 0; i < this.m_playerPanel.Count; ++i)
        {
            // Panels beyond the cap are hidden; with a cap of 2 and 4 panels, panels 2 and 3 are
            // inactive.
            this.m_playerPanel[i].gameObject.SetActive(i < this.m_playerNumberMax);
        }
        // Nobody is playing yet, so every panel shows press start.
        this.RefreshContent();
    }

    /// <summary>
    /// Unhooks the per-player delegates and the join delegate. Players still choosing also lose
    /// their ship-browsing delegates; ready players lost theirs in OnPlayerReady. Players keep
    /// isPlaying and their pads until the next OnEnable. Nothing is done while Rewired is not
    /// ready.
    /// </summary>
    private void OnDisable()
    {
        if (ReInput.isReady)
        {
            foreach (Player player in ReInput.players.GetPlayers(false))
            {
                if (player.isPlaying)
                {
                    player.RemoveInputEventDelegate(this.OnPlayerReady);
                    player.RemoveInputEventDelegate(this.OnPlayerAbort);

                    if (!this.m_playerReadyId.Contains(player.id))
                    {
                        this.SetupPlayerShipSelection(player, false);
                    }
                }
            }
            ReInput.players.GetSystemPlayer().RemoveInputEventDelegate(this.OnJoinGameRequest);
        }
    }

    /// <summary>
    /// While nobody has joined, each frame gives the last active joystick or keyboard to the next
    /// player, so player 0 joins without a JoinGame press whenever Rewired reports such a
    /// controller.
    /// </summary>
    private void Update()
    {
        if (this.m_joinedPlayerCount == 0)
        {
            this.AssignLastUsedController();
        }
        else if (this.m_playerReadyId.Count == this.m_joinedPlayerCount)
        {
            this.OnValidate();
        }

        // This is the deferred redraw requested by controller events.
        if (this.m_requestRefreshContentNextUpdate)
        {
            this.m_requestRefreshContentNextUpdate = false;
            this.RefreshContent();
        }
    }

    /// <summary>
    /// A joystick that no game player holds goes to the system player, like the pads gathered in
    /// OnEnable; keyboards and other controller types are ignored.
    /// </summary>
    private void OnControllerConnected(ControllerStatusChangedEventArgs controllerStatusChanged)
    {
        if (controllerStatusChanged.controllerType != ControllerType.Joystick)
        {
            return;
        }

        if (this.m_assignedJoysticks.Contains(controllerStatusChanged.controllerId))
        {
            return;
        }

        ReInput.players.GetSystemPlayer().controllers.AddController<Joystick>(controllerStatusChanged.controllerId, true);

        this.m_requestRefreshContentNextUpdate = true;
    }

    /// <summary>
    /// Runs at pre-disconnect, so ContainsController can still find the player holding the pad.
    /// That player loses its Submit and Cancel delegates and stops playing. Its ship browsing is
    /// unhooked if it was still choosing; otherwise its ready mark is dropped.
    /// </summary>
    private void OnControllerDisconnected(ControllerStatusChangedEventArgs controllerStatusChanged)
    {
        if (controllerStatusChanged.controllerType != ControllerType.Joystick)
        {
            return;
        }

        if (this.m_assignedJoysticks.Contains(controllerStatusChanged.controllerId))
        {
            foreach (Player player in ReInput.players.GetPlayers(false))
            {
                // Only a playing player holding the lost pad is released, and the counter drops by
                // one. Later ids are not shifted; the next join takes the freed id.
                if (player.controllers.ContainsController(controllerStatusChanged.controllerType, controllerStatusChanged.controllerId) && player.isPlaying)
                {
                    player.RemoveInputEventDelegate(this.OnPlayerReady);
                    player.RemoveInputEventDelegate(this.OnPlayerAbort);

                    if (!this.m_playerReadyId.Contains(player.id))
                    {
                        this.SetupPlayerShipSelection(player, false);
                    }
                    else
                    {
                        this.m_playerReadyId.Remove(player.id);
                    }

                    player.isPlaying = false;
                    player.controllers.maps.SetAllMapsEnabled(false);
                    // For a ready player both counts shrink: 3 joined with 2 ready becomes 2 and
                    // 1. Losing the only unready player instead gives 2 joined and 2 ready, which
                    // completes on the next Update.
                    this.m_joinedPlayerCount--;

                    if (player.id == 0) // player ID 0 is Leader, disconnection signifies back to menu
                    {
                        this.OnBack();
                    }
                }
            }
            // The id is removed after the loop so that a later connect of this pad is not skipped
            // and the pad returns to the system player.
            this.m_assignedJoysticks.Remove(controllerStatusChanged.controllerId);
        }

        // A redraw is requested even when the lost pad belonged to no game player.
        this.m_requestRefreshContentNextUpdate = true;
    }

    /// <summary>
    /// Joins a player for each controller that Rewired reports as a current input source of
    /// Assignment_JoinGame on the system player.
    /// </summary>
    private void OnJoinGameRequest(InputActionEventData inputData)
    {
        foreach (InputActionSourceData actionData in ReInput.players.GetSystemPlayer().GetCurrentInputSources(RewiredActions.Assignment_JoinGame))
        {
            this.AssignNextPlayer(actionData.controller);
        }
    }

    /// <summary>
    /// The cap check must come before GetNextGamePlayerId, because that call raises
    /// m_joinedPlayerCount; a full screen therefore rejects the join without consuming an id.
    /// </summary>
    private void AssignNextPlayer(Controller controller)
    {
        if (this.m_joinedPlayerCount >= this.m_playerNumberMax)
        {
            Debug.Log("Max player limit already reached!");
            return;
        }

        int nextPlayerId = this.GetNextGamePlayerId();
        Player nextPlayer = ReInput.players.GetPlayer(nextPlayerId);

        // A keyboard is not moved to the player. The player is excluded from auto assignment and
        // gets the mouse, and the system player's keyboard Assignment map is switched off, so a
        // JoinGame from the keyboard no longer reaches OnJoinGameRequest.
        if (controller.type == ControllerType.Keyboard)
        {
            this.AssignKeyboardToPlayer(nextPlayer);
            nextPlayer.controllers.hasMouse = true;
            ReInput.players.GetSystemPlayer().controllers.maps.SetMapsEnabled(false, ControllerType.Keyboard, RewiredMaps.Assignment);
        }
        else if (controller.type == ControllerType.Joystick)
        {
            this.AssignJoystickToPlayer(nextPlayer, controller as Joystick);
        }
        else
        {
            // Only keyboards and joysticks can join; any other controller type throws.
            throw new NotSupportedException("Unsupported controller type: " + controller.type);
        }

        // Only the maps for the joining controller's type are enabled, so a pad player's Menu
        // actions come from that pad.
        nextPlayer.controllers.maps.SetMapsEnabled(true, controller.type, RewiredMaps.Menu);
        nextPlayer.AddInputEventDelegate(this.OnPlayerReady, UpdateLoopType.Update, InputActionEventType.ButtonJustReleased, RewiredActions.Submit);
        nextPlayer.AddInputEventDelegate(this.OnPlayerAbort, UpdateLoopType.Update, InputActionEventType.ButtonJustReleased, RewiredActions.Cancel);
        this.SetupPlayerShipSelection(nextPlayer, true);

        // Set before RefreshContent, which draws the ship selection only for playing players.
        nextPlayer.isPlaying = true;
        this.RefreshContent();
    }

    /// <summary>
    /// Excludes the player from Rewired's controller auto assignment and records that a keyboard
    /// has joined.
    /// </summary>
    private void AssignKeyboardToPlayer(Player player)
    {
        player.controllers.excludeFromControllerAutoAssignment = true;
        this.m_isKeyboardAssigned = true;
        Debug.Log("Assigned Keyboard to " + player.name);
    }

    /// <summary>
    /// The true argument takes the joystick off the system player; its id is recorded for
    /// disconnect handling.
    /// </summary>
    private void AssignJoystickToPlayer(Player player, Joystick joystick)
    {
        player.controllers.AddController(joystick, true);
        this.m_assignedJoysticks.Add(joystick.id);
        Debug.Log("Assigned " + joystick.name + " to " + player.name);
    }

    /// <summary>
    /// Does nothing when Rewired has no last active controller or when it is neither a joystick nor
    /// a keyboard, so the exception in AssignNextPlayer is not reached from here.
    /// </summary>
    private void AssignLastUsedController()
    {
        Controller lastController = ReInput.controllers.GetLastActiveController();
        if (lastController != null)
        {
            if (lastController.type == ControllerType.Joystick || lastController.type == ControllerType.Keyboard)
            {
                this.AssignNextPlayer(lastController);
            }
        }
    }

    private int GetNextGamePlayerId()
    {
        // The lowest id no playing player holds, and the count of joined players goes up by one.
        int playerId = 0;
        // With players 0 and 2 playing, the loop stops at 1, for example an id freed by a
        // disconnect.
        while (ReInput.players.GetPlayer(playerId).isPlaying)
            ++playerId;
        this.m_joinedPlayerCount++;
        return playerId;
    }

    /// <summary>
    /// Redraws every game player's panel from the current state: press start when not playing,
    /// ready when in m_playerReadyId, otherwise ship selection titled with the player's descriptive
    /// name.
    /// </summary>
    private void RefreshContent()
    {
        foreach (Player player in ReInput.players.GetPlayers(false))
        {
            string controllerDescription = "NONE";
            if (player.isPlaying)
            {
                if (!this.m_playerReadyId.Contains(player.id))
                {
                    // A joystick player is described by its first pad's name; anyone else is
                    // described by the keyboard's name.
                    if (player.controllers.joystickCount > 0)
                    {
                        controllerDescription = player.controllers.Joysticks[0].name;
                    }
                    else if (player.isPlaying)
                    {
                        controllerDescription = player.controllers.Keyboard.name;
                    }
                    this.m_playerPanel[player.id].DisplayShipSelection(player.descriptiveName, controllerDescription);
                }
                else
                {
                    this.m_playerPanel[player.id].DisplayReady();
                }
            }
            else
            {
                this.m_playerPanel[player.id].DisplayPressStart();
            }
        }
    }

    /// <summary>
    /// Completes only with a listener, at least one joined player and every joined player ready. It
    /// first clears all controllers from the system player.
    /// </summary>
    public void OnValidate()
    {
        if (this.OnComplete != null && this.m_joinedPlayerCount > 0 && this.m_playerReadyId.Count == this.m_joinedPlayerCount)
        {
            ReInput.players.GetSystemPlayer().controllers.ClearAllControllers();

            int[] shipIndices = new int[m_playerReadyId.Count];
            // Ready players in player id order, each read from its own panel.
            m_playerReadyId.Sort();
            for(int i=0;i< m_playerReadyId.Count;++i)
            {
                // For example, ready ids [2, 0] sort to [0, 2], so shipIndices holds panel 0's
                // index and then panel 2's.
                shipIndices[i] = m_playerPanel[m_playerReadyId[i]].ShipDefinitionIndex;
            }
            this.OnComplete(shipIndices);
        }
    }

    /// <summary>
    /// Turns off every game player's maps, returns all joysticks to the system player, enables its
    /// Menu and Default maps and the keyboard, and then calls OnCancel.
    /// </summary>
    public void OnBack()
    {
        if (this.OnCancel != null)
        {
            // Reset inputs
            foreach (Player player in ReInput.players.GetPlayers(false))
            {
                player.controllers.maps.SetAllMapsEnabled(false);
            }
            foreach (Joystick joystick in ReInput.controllers.Joysticks)
            {
                ReInput.players.GetSystemPlayer().controllers.AddController<Joystick>(joystick.id, true);
            }
            ReInput.players.GetSystemPlayer().controllers.maps.SetAllMapsEnabled(false);
            ReInput.players.GetSystemPlayer().controllers.maps.SetMapsEnabled(true, RewiredMaps.Menu);
            ReInput.players.GetSystemPlayer().controllers.maps.SetMapsEnabled(true, RewiredMaps.Default);


            ReInput.controllers.keyboardEnabled = true;

            this.OnCancel();
        }
    }

    /// <summary>
    /// Marks the pressing player ready once, and a repeated Submit is ignored. Ship browsing is
    /// unhooked first, so the panel's ship index stays fixed until Cancel.
    /// </summary>
    private void OnPlayerReady(InputActionEventData inputData)
    {
        if (!this.m_playerReadyId.Contains(inputData.playerId))
        {
            this.SetupPlayerShipSelection(inputData.player, false);
            this.m_playerReadyId.Add(inputData.playerId);
            this.RefreshContent();
        }
    }

    /// <summary>
    /// When nobody is ready, Cancel from any joined player leaves the screen. Otherwise it affects
    /// only a ready player, and Cancel from a player still choosing does nothing.
    /// </summary>
    private void OnPlayerAbort(InputActionEventData inputData)
    {
        // back to main menu
        if (this.m_playerReadyId.Count == 0)
        {
            this.OnBack();
        }
        // cancel ready state
        else if (this.m_playerReadyId.Contains(inputData.playerId))
        {
            // Rehooks browsing before dropping the ready mark, the reverse of OnPlayerReady.
            this.SetupPlayerShipSelection(inputData.player, true);
            this.m_playerReadyId.Remove(inputData.playerId);
            this.RefreshContent();
        }
    }

    /// <summary>
    /// Bound to a positive Horizontal release; the panel at the player's id steps forward.
    /// </summary>
    private void OnPlayerNextShip(InputActionEventData inputData)
    {
        this.m_playerPanel[inputData.playerId].NextShip();
    }

    /// <summary>
    /// Bound to a negative Horizontal release; the panel steps back.
    /// </summary>
    private void OnPlayerPreviousShip(InputActionEventData inputData)
    {
        this.m_playerPanel[inputData.playerId].PreviousShip();
    }

    /// <summary>
    /// Adds or removes the two Horizontal delegates. Removal names the same method, update loop,
    /// event type and action, so it matches what activation added. Activation happens on join and
    /// when a ready state is cancelled; removal happens on ready, and on disconnect or disable of
    /// an unready player.
    /// </summary>
    private void SetupPlayerShipSelection(Player player,bool activate)
    {
        if (activate)
        {
            player.AddInputEventDelegate(this.OnPlayerNextShip, UpdateLoopType.Update, InputActionEventType.ButtonJustReleased, RewiredActions.Horizontal);
            player.AddInputEventDelegate(this.OnPlayerPreviousShip, UpdateLoopType.Update, InputActionEventType.NegativeButtonJustReleased, RewiredActions.Horizontal);
        }
        else
        {
            player.RemoveInputEventDelegate(new Action<InputActionEventData>(this.OnPlayerNextShip), UpdateLoopType.Update, InputActionEventType.ButtonJustReleased, RewiredActions.Horizontal);
            player.RemoveInputEventDelegate(new Action<InputActionEventData>(this.OnPlayerPreviousShip), UpdateLoopType.Update, InputActionEventType.NegativeButtonJustReleased, RewiredActions.Horizontal);
        }
    }
}
