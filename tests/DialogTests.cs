/*
 * Tests the game's dialog boxes by driving them the way a player does. The constructor builds the
 * dialogs under a canvas and taps Submit so that player 0's last active controller is the
 * keyboard. Each test opens a box through UiManager.Instance, then feeds it input. The input comes
 * as Rewired actions through Tap, TypeKey and MoveDown, or as raw key presses, with
 * EngineHost.Step advancing frames. Tests then check which callbacks ran, whether the box
 * destroyed itself and which Rewired maps stay enabled.
 */
using System.Linq;
using HeathenEngineering.OSK.v2;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class DialogTests : EngineTest
{
    /// <summary>
    /// Rewired action ids of the dialog buttons; X is the optional action that brings up the text
    /// input box's on-screen keyboard before typing.
    /// </summary>
    private const int Submit = RewiredActions.GenericDialog_Ok;
    private const int Cancel = RewiredActions.GenericDialog_Cancel;
    private const int X = RewiredActions.GenericDialog_OptionalAction1;

    private readonly Player m_player;

    public DialogTests()
    {
        Dialogs.Build(Ui.Canvas("Canvas").transform);
        m_player = ReInput.players.GetPlayer(0);
        // The boxes look at the player's last active controller: the player has used the keyboard.
        Tap(RewiredActions.Submit);
    }

    [Fact]
    public void MessageBoxAnswersOnceThroughSubmitOrCancelThenLetsGoOfTheInputs()
    {
        // Answer presses the action twice, so a single callback name shows the second press
        // reached no box; Cancel on a YesNo box calls the "no" callback, not the "cancel" one.
        Assert.Equal("yes/ok", Answer(MessageBox.EButtonMode.YesNo, Submit));
        Assert.Equal("no", Answer(MessageBox.EButtonMode.YesNo, Cancel));
        Assert.Equal("yes/ok", Answer(MessageBox.EButtonMode.Ok, Submit));
        // Once the boxes are gone, player 0's keyboard map for message boxes is off again.
        Assert.False(InputHost.IsMapEnabled(0, ControllerType.Keyboard, RewiredMaps.MessageBox));
    }

    [Fact]
    public void TextInputBoxHandsTheTypedNameToOk()
    {
        TextInputBox box = null;
        string saved = null;
        // box is declared before the call so the lambda can capture it and read the typed text
        // only when Ok fires.
        box = UiManager.Instance.ShowTextInputBox(m_player, "Name?", null, () => saved = box.Text, null, string.Empty);
        box.GetComponentInChildren<InputField>().text = "Canyon";
        Tap(Submit);

        Assert.Equal("Canyon", saved);
        // Unity's overloaded equality makes a destroyed object compare equal to null, so this
        // checks that the box closed itself after Ok.
        Assert.True(box == null);
    }

    [Fact]
    public void TextInputBoxAcceptsNoEmptyName()
    {
        bool called = false;
        TextInputBox box = UiManager.Instance.ShowTextInputBox(m_player, "Name?", null, () => called = true, null, string.Empty);
        // Neither the Submit action nor the Return key gets past an empty name: the Ok button
        // stays non-interactable and the box stays open.
        Tap(Submit);
        EngineHost.PressKey(KeyCode.Return);
        EngineHost.Step();

        Assert.False(box.transform.Find("Panel/Ok").GetComponent<Button>().interactable);
        Assert.False(called);
        Assert.True(box != null);
    }

    [Fact]
    public void OnScreenKeyboardTypesIntoTheTextInputBox()
    {
        TextInputBox box = null;
        string saved = null;
        box = UiManager.Instance.ShowTextInputBox(m_player, "Name?", null, () => saved = box.Text, null, string.Empty);
        // X brings up the on-screen keyboard; with "aB" expected, submitting the first key types
        // "a", Shift then B types "B", Return leaves the keyboard and the last Submit reaches Ok.
        Tap(X);
        // The first key is selected.
        Tap(Submit);
        TypeKey(box, "Shift");
        TypeKey(box, "B");
        TypeKey(box, "Return");
        Tap(Submit);

        Assert.Equal("aB", saved);
    }

    [Fact]
    public void ItemListBoxPicksTheItemMovedToOnReturn()
    {
        ItemListBox box = null;
        string picked = null;
        // As the editor does: the highlighted item becomes the selected one.
        box = UiManager.Instance.ShowItemListBox(m_player, "Load", null, () => { box.RefreshSelectedItem(); picked = box.SelectedItem; }, null, new[] { "Alpha", "Beta", "Gamma" }, "No tracks");
        EngineHost.Step();
        // From the first item, "Alpha", down to "Beta".
        MoveDown();
        EngineHost.PressKey(KeyCode.Return);
        EngineHost.Step();

        Assert.Equal("Beta", picked);
        Assert.True(box == null);
    }

    [Fact]
    public void ItemListBoxShowsItsEmptyTextForNoItems()
    {
        // With no items, the box still shows one list button, carrying the empty text.
        ItemListBox box = UiManager.Instance.ShowItemListBox(m_player, "Load", null, null, null, new string[0], "No tracks found!");
        EngineHost.Step();

        ItemListButton item = box.GetComponentsInChildren<ItemListButton>().Single();
        Assert.Equal("No tracks found!", item.GetComponentInChildren<Text>().text);
    }

    [Fact]
    public void TextInputBoxClosedWithItsKeyboardOpenLeavesNoInputsBehind()
    {
        int saves = 0;
        // The starting text "Old" is not empty, so Ok could be pressed; a zero save count then
        // shows the closed box no longer answers.
        TextInputBox box = UiManager.Instance.ShowTextInputBox(m_player, "Name?", null, () => ++saves, null, "Old");
        Tap(X);
        EngineHost.PressKey(KeyCode.Escape);
        EngineHost.Step();
        Assert.True(box == null);

        // A keyboard still listening would hand its inputs back to the closed box on Cancel.
        Tap(Cancel);
        Tap(Submit);
        Assert.Equal(0, saves);
        Assert.False(InputHost.IsMapEnabled(0, ControllerType.Keyboard, RewiredMaps.VirtualKeyboard));
    }

    [Fact]
    public void PadButtonsPressedOnTheKeyboardLeaveTheTextInputBoxOpen()
    {
        int answers = 0;
        // Both Ok and Cancel count as answers, so zero means neither pad button reached the box.
        TextInputBox box = UiManager.Instance.ShowTextInputBox(m_player, "Name?", null, () => ++answers, () => ++answers, "Old");
        Tap(X);
        foreach (KeyCode button in new[] { KeyCode.JoystickButton0, KeyCode.JoystickButton1 })
        {
            EngineHost.PressKey(button);
            EngineHost.Step();
        }
        Assert.Equal(0, answers);
        Assert.True(box != null);
    }

    //------------------------------------------------------------------------------------------------------------------
    // Opens a box, answers it with the action, presses the action again, and gives the callbacks called.
    private string Answer(MessageBox.EButtonMode mode, int action)
    {
        // Each callback appends its name, so more than one answer shows as a longer string.
        string called = string.Empty;
        UiManager.Instance.ShowMessageBox(m_player, "Sure?", mode, MessageBox.EMessageType.Info, () => called += "yes/ok", () => called += "no", () => called += "cancel");
        Tap(action);
        Tap(action);
        Assert.Empty(Object.FindObjectsOfType<MessageBox>());
        return called;
    }

    // A press and a release of the action by the keyboard, a frame each.
    private static void Tap(int action)
    {
        // Pressed for one frame and released the next, so the box sees both the press and the
        // release edge of the action.
        InputHost.SetButton(0, action, true);
        EngineHost.Step();
        InputHost.SetButton(0, action, false);
        EngineHost.Step();
    }

    // Selects a key of the on-screen keyboard and submits it, as a pad does.
    private static void TypeKey(TextInputBox box, string key)
    {
        // Selects the keyboard key's object by its child name, as pad navigation would, then
        // submits it.
        EventSystem.current.SetSelectedGameObject(box.GetComponentInChildren<OnScreenKeyboard>().transform.Find(key).gameObject);
        Tap(Submit);
    }

    // What the arrow down does to the selection.
    private static void MoveDown()
    {
        Selectable selected = EventSystem.current.currentSelectedGameObject.GetComponent<Selectable>();
        // Follows the selectable's navigation link downwards, which must be set, or this throws.
        EventSystem.current.SetSelectedGameObject(selected.navigation.selectOnDown.gameObject);
    }
}
