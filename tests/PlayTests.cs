/*
 * Drives a bought radio in a level through host input (aiming, mouse, E presses, knocks) and
 * engine time, then checks its speaker, glow, mount and output. Switching, volume edges, track
 * changes on knocks, cart mounting, glow placement, enemy noise and playback timing are covered.
 * Most tests start with World.Level, which boots a fresh world with tracks "one" (1 s) and "two"
 * (3 s), and World.SwitchOn, which aims at the centre of the grab bounds and presses E.
 */
using System.Linq;
using HarmonyLib;
using IxviZo;
using UnityEngine;
using Xunit;

public class PlayTests
{
    /// <summary>
    /// Reads the private blockExtraction field through Harmony's Traverse, since it is not public.
    /// </summary>
    static bool BlocksExtraction(RadioPlayback radio) => Traverse.Create(radio.GetComponent<ItemAttributes>()).Field<bool>("blockExtraction").Value;

    /// <summary>
    /// Aims at the middle of the grab box and holds the mouse to grab, moves the radio while it is
    /// held, then releases and waits 0.5 s for the release to be handled.
    /// </summary>
    static void CarryTo(RadioPlayback radio, Vector3 point)
    {
        Host.Look(radio.Bounds(), 0);
        Host.Mouse(true);
        radio.transform.position = point;
        Host.Mouse(false);
        Engine.Run(0.5f);
    }

    [Fact]
    public void ESwitchesTheRadioAimedAtWithinReachOrHeld()
    {
        var radio = World.Level();
        World.SwitchOn(radio);
        Assert.True(radio.Speaker().isPlaying && radio.Glow().enabled);
        Assert.Equal("one", radio.Speaker().clip.name);

        Host.Press(InputKey.Interact);
        Assert.False(radio.Speaker().isPlaying || radio.Glow().enabled);

        // Holding the mouse on the centre grabs the radio, and E still switches a held radio on.
        Host.Mouse(true);
        Assert.True(PhysGrabber.instance.grabbed);
        Host.Press(InputKey.Interact);
        Assert.True(radio.Speaker().isPlaying);
        Host.Mouse(false);

        // The radio is playing before and after these two presses at 4 m, so together they make no
        // net change.
        radio.transform.position = new Vector3(0, 0.8f, 4);
        Host.Press(InputKey.Interact);
        World.SwitchOn(radio);
        Assert.True(radio.Speaker().isPlaying);
    }

    [Fact]
    public void AClickOnAnEdgeOfAPlayingRadioChangesItsVolumeInsteadOfGrabbingIt()
    {
        var radio = World.Level();
        World.SwitchOn(radio);
        // With the radio playing, a click on an edge does not grab it. The volume starts at 3, so
        // Louder gives 4/10: volume 0.4^1.55 ≈ 0.242 and reach lerp(3, 14, 0.4) × 1.5 = 7.4 × 1.5
        // = 11.1.
        Host.Look(radio.Bounds(), 1);
        Host.Mouse(true);
        Assert.False(PhysGrabber.instance.grabbed);
        Host.Mouse(false);
        Assert.Contains("[UI] Głośność radia 4/10", World.Output.ToString());
        Assert.Equal(Mathf.Pow(0.4f, 1.55f), radio.Speaker().volume, 4);
        Assert.Equal(Mathf.Lerp(3, 14, 0.4f) * 1.5f, radio.Speaker().maxDistance, 4);

        Host.Look(radio.Bounds(), -1);
        Host.Mouse(true);
        Host.Mouse(false);
        Assert.Equal(Mathf.Pow(0.3f, 1.55f), radio.Speaker().volume, 4);

        // A click in the middle still grabs even while playing.
        Host.Look(radio.Bounds(), 0);
        Host.Mouse(true);
        Assert.True(PhysGrabber.instance.grabbed);
    }

    [Fact]
    public void AKnockOrABreakMovesToTheNextTrackAfterACooldown()
    {
        var radio = World.Level();
        World.SwitchOn(radio);
        // A knock at 3 upwards moves "one" to "two"; the same knock at once is held back by the
        // cooldown.
        Host.Knock(radio.gameObject, Vector3.up * 3, Vector3.up);
        Assert.Equal("two", radio.Speaker().clip.name);
        Host.Knock(radio.gameObject, Vector3.up * 3, Vector3.up);
        Assert.Equal("two", radio.Speaker().clip.name);

        Engine.Run(0.4f);
        // After 0.4 s a sideways knock at 6 moves on again, wrapping from the last track to the
        // first.
        Host.Knock(radio.gameObject, Vector3.right * 6, Vector3.up);
        Assert.Equal("one", radio.Speaker().clip.name);
        Engine.Run(0.4f);
        // The same 0.4 s wait that let the previous knock through does not help here, so a speed
        // of 2 is too weak to change track.
        Host.Knock(radio.gameObject, Vector3.up * 2, Vector3.up);
        Assert.Equal("one", radio.Speaker().clip.name);
    }

    [Fact]
    public void ARadioLetGoBesideACartsEndMountsFollowsTheCartAndDetachesOnE()
    {
        var radio = World.Level();
        // Released at x 0.8 beside the cart's end, the radio mounts: it blocks extraction and its
        // grab box becomes a trigger.
        CarryTo(radio, new Vector3(0.8f, 0.5f, 2.1f));
        Assert.True(radio.Mounted && BlocksExtraction(radio) && radio.Bounds().isTrigger);
        var cart = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).Single().transform;
        var slot = cart.InverseTransformPoint(radio.transform.position);
        Assert.True(slot.x > 0.64f);

        // One step after the cart moves 0.3 m, the radio sits at the same cart-local slot.
        cart.position += new Vector3(0.3f, 0, 0);
        Engine.Step();
        World.Near(cart.TransformPoint(slot), radio.transform.position);

        // E on a mounted radio detaches it instead of switching it on.
        World.SwitchOn(radio);
        Assert.False(radio.Mounted || BlocksExtraction(radio) || radio.Speaker().isPlaying);
    }

    [Fact]
    public void TheGlowFacesTheCameraFromBehindThePlayingRadio()
    {
        var radio = World.Level();
        World.SwitchOn(radio);
        var camera = GameDirector.instance.MainCamera.transform;
        Host.Look(new Vector3(0.5f, 1, 3));
        Engine.Step();

        var glow = radio.Glow().transform;
        // The glow points the same way as the camera and lies farther from the camera than the
        // centre of the grab box.
        World.Near(camera.forward, glow.forward);
        var center = radio.Bounds().transform.TransformPoint(radio.Bounds().center);
        Assert.True((glow.position - camera.position).magnitude > (center - camera.position).magnitude);
    }

    [Fact]
    public void APlayingRadioDrawsEnemiesEveryTwoSecondsInALevelOnly()
    {
        var radio = World.Level();
        World.SwitchOn(radio);
        // Five seconds of play in a level log three "[Enemies]" lines, one every two seconds.
        Engine.Run(5);
        Assert.Equal(3, World.Output.ToString().Split('\n').Count(line => line.StartsWith("[Enemies]")));

        Game.LoadShop();
        Engine.Step();
        // In the shop a radio that is playing adds no further "[Enemies]" lines, so the count
        // stays at 3.
        World.SwitchOn(radio = World.Radio().GetComponent<RadioPlayback>());
        Engine.Run(5);
        Assert.True(radio.Speaker().isPlaying);
        Assert.Equal(3, World.Output.ToString().Split('\n').Count(line => line.StartsWith("[Enemies]")));
    }

    [Fact]
    public void VolumeEdgeTellsTheViewersLeftAndRightEdgesFromTheMiddle()
    {
        var radio = World.Level();
        var box = radio.Bounds();
        // Builds a hit on the grab box at a fraction of its width along the box's right axis,
        // either side of the centre.
        RaycastHit At(float across) => new() { collider = box, point = box.transform.TransformPoint(box.center + Vector3.right * across * box.size.x) };
        var right = box.transform.right;
        // A radio that is not playing treats every point as a switch.
        Assert.Equal(RadioPlayback.Toggle, radio.VolumeEdge(At(0.45f), right));

        World.SwitchOn(radio);
        Assert.Equal(RadioPlayback.Louder, radio.VolumeEdge(At(0.45f), right));
        Assert.Equal(RadioPlayback.Quieter, radio.VolumeEdge(At(-0.45f), right));
        // The side is judged against the viewer's right, so facing the other way turns the right
        // edge into Quieter.
        Assert.Equal(RadioPlayback.Quieter, radio.VolumeEdge(At(0.45f), -right));
        // At 0.3 of the width the point counts as the middle; at 0.45 it is an edge.
        Assert.Equal(RadioPlayback.Toggle, radio.VolumeEdge(At(0.3f), right));
        // When the viewer's right runs along the box's forward axis, neither edge is found and the
        // click switches.
        Assert.Equal(RadioPlayback.Toggle, radio.VolumeEdge(At(0.45f), box.transform.forward));
    }

    [Theory]
    [InlineData(10, 1, 1f)]
    [InlineData(0, -1, 0f)]
    public void TheVolumeStaysWithinZeroAndTen(int level, int edge, float volume)
    {
        var radio = World.Level($"[Radio]\nStarting volume = {level}\n");
        World.SwitchOn(radio);
        Host.Look(radio.Bounds(), edge);
        Host.Mouse(true);
        Assert.Contains($"[UI] Głośność radia {level}/10", World.Output.ToString());
        Assert.Equal(volume, radio.Speaker().volume);
    }

    [Fact]
    public void WithOneTrackAKnockKeepsIt()
    {
        // With a single track, a knock strong enough to change track keeps the same clip.
        var radio = World.Level("", 0, ("only.wav", MusicTests.Wav(1)));
        World.SwitchOn(radio);
        Host.Knock(radio.gameObject, Vector3.up * 3, Vector3.up);
        Assert.Equal("only", radio.Speaker().clip.name);
    }

    [Fact]
    public void ACartSlotIsFoundOnlyNearTheEndOfACartWithAnInCart()
    {
        World.Level();
        var cart = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).Single();
        // Asks for a slot from a point at a given cart-local x, 0.5 m up.
        bool At(float x, out Vector3 point) => RadioCartSlot.TryGet(cart, cart.transform.TransformPoint(new Vector3(x, 0.5f, 0)), 0.2f, 0.1f, out point, out _);
        // Near the end at x 0.9 a slot is found at cart-local (0.748, 0.5, -0.1); near the middle
        // or beyond the cart none is.
        Assert.True(At(0.9f, out var slot));
        World.Near(new Vector3(0.748f, 0.5f, -0.1f), slot);
        Assert.False(At(0.2f, out _));
        Assert.False(At(2.5f, out _));

        // Without the cart's "In Cart" child, no slot is found even at the end.
        Object.DestroyImmediate(cart.transform.Find("In Cart").gameObject);
        Assert.False(At(0.9f, out _));
    }

    [Fact]
    public void ASecondRadioDoesNotTakeATakenCartSlot()
    {
        World.Level();
        Game.Buy(RadioItem.AssetName);
        Game.LoadLevel();
        var radios = Object.FindObjectsByType<RadioPlayback>(FindObjectsSortMode.None);
        CarryTo(radios[0], new Vector3(0.8f, 0.5f, 2.1f));
        // Let go 0.2 m from the first radio at the same end, the second finds the slot taken and
        // stays loose.
        CarryTo(radios[1], new Vector3(0.6f, 0.5f, 2.1f));
        Assert.True(radios[0].Mounted);
        Assert.False(radios[1].Mounted);
    }

    [Fact]
    public void APlaybackStartedBeforeTheRoomClockWrappedKeepsItsPlace()
    {
        var radio = World.Level("", 2, ("long.wav", MusicTests.Wav(20)));
        Photon.Pun.PhotonNetwork.TimeOffset = 3 - Time.timeAsDouble;
        // The start time sits just under the room clock's wrap at 2^32 ms, 4294967.296 s; the test
        // expects the clock to read 3, so elapsed is 4294967.296 − 4294960 + 3 = 10.296 s, within
        // the 20 s track.
        radio.photonView.Receive(Photon.Pun.PhotonNetwork.MasterClient, "IxviZoState", 1, true, 3, "long.wav", 4294960d, 0, Vector3.zero, Quaternion.identity);
        Assert.Equal(10.296f, radio.Speaker().time, 3);
    }
}
