using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Valhalla.Characters;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Effects;
using Valhalla.Core.World;
using Valhalla.World;
using Material = Valhalla.Effects.Impacts.Material;

namespace Valhalla.Net;

public partial class Session : Node
{
    public void Join(string address, int port, int look, string password = "")
    {
        _localLook = look;
        _password = password;
        var client = new ENetMultiplayerPeer();
        var error = client.CreateClient(address, port);
        // On failure the peer is never assigned, and no handlers are attached.
        if (error != Error.Ok)
        {
            Status = $"Kunde inte ansluta till {address}:{port} ({error})";
            return;
        }
        Multiplayer.MultiplayerPeer = client;
        Multiplayer.ConnectedToServer += () => RpcId(1, nameof(Hello), _localLook,
            Settings.PlayerId, 2, _password);
        Multiplayer.ConnectionFailed += () =>
            Status = $"Anslutningen till {address}:{port} misslyckades";
        Multiplayer.ServerDisconnected += () =>
        {
            if (!_refused) Status = "Värden kopplade ner";
        };
        Status = $"Ansluter till {address}:{port} …";
    }

    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void Refused(string reason)
    {
        // Set before the host drops the connection, so the ServerDisconnected handler leaves this
        // reason showing.
        _refused = true;
        Status = reason;
    }

    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void PlayerBlocking(long peer, bool blocking)
    {
        // The local player's own state drives its display, so echoes about it are skipped.
        if (_players.TryGetValue(peer, out var p) && !p.IsLocal)
            p.ShowBlocking(blocking);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void PlayerAiming(long peer, bool aiming)
    {
        if (_players.TryGetValue(peer, out var p) && !p.IsLocal)
            p.ShowAiming(aiming);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void PlayerDodged(long peer)
    {
        if (_players.TryGetValue(peer, out var p) && !p.IsLocal)
            p.ShowDodge();
    }

    /// <summary>
    /// Peer 1 is the host in Godot's multiplayer, so input always goes to it.
    /// </summary>
    public void SendInput(PlayerInput input) => RpcId(1, nameof(ReceiveInput),
        input.Move, input.Sprint, input.Jump, input.FaceYaw, input.HasFace,
        input.Block, input.Dodge);

    // Time goes where the host's clock goes: a client's request is ignored, and the
    // briskly running sky carries the change to everyone.
    public void ToggleFastTime()
    {
        if (IsHost) Main!.ToggleFastTime();
        else RpcId(1, nameof(RequestFastTime));
    }

    // Lightning strikes on the host. The bolt goes to everyone; a tree at the point of
    // impact that nobody jumped under falls with it.
    private void StrikeTrees()
    {
        // The window since we last looked. A gap too wide to be a frame hitch (way past
        // last, or never reset) means time skipped somewhere: the game was paused, the
        // clock was set, or a save was loaded. The old restarts from there rather than
        // scanning the whole lost stretch at once, which would strike every bolt in
        // between on a single frame.
        double now = Main!.Clock.ElapsedSeconds;
        if (double.IsNaN(_strikesSeen) || now < _strikesSeen || now - _strikesSeen > 2)
        {
            _strikesSeen = now;
            return;
        }

        // Created on the first bolt, so a frame with no bolts allocates nothing.
        HashSet<LightningStrike>? bolts = null;
        foreach (var player in _players.Values)
        {
            var p = player.GlobalPosition;
            // Each player asks for bolts within 180 units over the span since the last look.
            foreach (var strike in Lightning.Between(Main.WorldTerrain.Seed, _strikesSeen, now, p.X, p.Z, 180f))
            {
                // A bolt near two players is considered once, and only where the weather
                // there brings lightning at all.
                bolts ??= new HashSet<LightningStrike>();
                // Add runs first, so the weather is asked only once per distinct bolt. A missing
                // atmosphere or weather counts as no lightning.
                if (bolts.Add(strike)
                    && (Main.Atmosphere?.Weather?.LightningAt(
                        Main.WorldTerrain.BiomeAt(strike.X, strike.Z), strike.Time) ?? false))
                    ConsiderStrike(strike);
            }
        }
        // Advanced only after every player has been scanned, so all of them are asked about the
        // same span.
        _strikesSeen = now;
    }

    // A bolt is a cause, and the host decides its consequences. Fell the living tree it
    // struck, if anyone was near enough to be out of it; the dead ones it has already taken.
    //
    // The tree it hits is found again on everyone's screen, so the bolt's own seed has to
    // be part of the answer. Without it a strike in the middle of a clump finds that two
    // neighbouring trees are equally central, and `First` keeps whichever came off a
    // different process's generation first. The host felled one tree and every player
    // watched another.
    public void ConsiderStrike(LightningStrike strike)
    {
        // Only the host decides. It also returns quietly while the terrain is not ready.
        if (!IsHost || Main?.Terrain == null || Main.WorldTerrain == null) return;

        var node = Main.Terrain.StrikeTarget(strike.X, strike.Z);
        if (node is not PropPlacement placed) return;
        // Only kinds whose definition has a Log can be felled by lightning. Anything else struck
        // is left standing.
        if (!Main.Data.ResourceNodes.TryGetValue(VegetationScatter.KindId(placed.Kind), out var def)
            || def.Log == null) return;

        foreach (var player in _players.Values)
        {
            var q = player.GlobalPosition;
            // One player inside StrikeClear is enough to spare the tree. Nothing is felled and no
            // log appears.
            if (new Vector2(placed.X - q.X, placed.Z - q.Z).Length() < StrikeClear) return;
        }

        // The fall direction comes from the bolt's seed alone, not from any player. Seed % 6283
        // gives 0 to 6282, and times 0.001 that is 0 to 6.282 radians, just under a full turn. For
        // example, seed 10000 gives 3717, which is 3.717 rad. `from` sits one unit from the trunk
        // on that bearing.
        float angle = (strike.Seed % 6283u) * 0.001f;
        var from = new Vector3(placed.X + Mathf.Cos(angle), placed.Y, placed.Z + Mathf.Sin(angle));

        Later(0.2f, () =>
        {
            // Checked again when the timer fires, because a player's chop or another bolt may have
            // taken this node in the meantime. Without this check it would be depleted and a log
            // spawned twice.
            if (Changes.IsDepleted(placed.Id)) return;

            Changes.Deplete(placed.Id,
                Main.Clock.ElapsedSeconds + def.RespawnHours / 24.0 * Main.Clock.DayLengthSeconds);
            GD.Print($"[lightning] felled a {VegetationScatter.KindId(placed.Kind)} at {placed.X:0}, {placed.Z:0}");

            Main.Terrain.LightningFelled(placed.Id);
            Main.Terrain.FellTree(placed.Id, from);
            Main.Terrain.SetNodeVisible(placed.Id, false);
            if (Networked)
            {
                // Sent before NodeDepleted on the same reliable channel, so clients mark the tree
                // as lightning-felled before they fell it, in the same order the host did above.
                Rpc(nameof(TreeStruck), placed.Id);

                // Every tree is its own game node, and a `MultiplayerSynchronizer` syncs
                // from the authority it found at spawn time, on one node, in one
                // direction. What that wrote back is what animated everyone else's trees
                // late in 0.1.89, so the lightning strike does not use it.
                Rpc(nameof(NodeDepleted), placed.Id, from, 0f);
            }

            // The push is horizontal and points from `from` to the trunk. Here it is one unit
            // long, so the tree falls away from the chosen bearing.
            SetLogEverywhere(Logs.Fell(Changes.NextLogId(), def, placed.X, placed.Y, placed.Z,
                    from.X, from.Z, placed.Scale, TerrainWorld.Girth(placed), placed.Id),
                falling: true, new Vector3(placed.X - from.X, 0, placed.Z - from.Z));
        });
    }

    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void TreeStruck(long nodeId) => Main!.Terrain.LightningFelled(nodeId);

    // Keeps people off the seabed. Water is invisible below its own ring of breakers, so
    // wading out into it used to mean getting out again or pressing Home, because nothing
    // stopped the walk and nothing brought you back. The ground is not below this.
    public override void _PhysicsProcess(double delta)
    {
        if (!IsHost || Main?.WorldTerrain == null) return;

        // Lightning is asked about every bolt that lands within reach, so a node struck
        // more than once in a flash is not felled twice, and the answer belongs to the
        // host alone rather than to whichever frame a client happens to check.
        StrikeTrees();

        // A shout the server offers its players without anyone on the remote computer doing
        // anything about it: whether the shield is up is not decided by what the client
        // presses, so it has to be sent rather than only read off the authority's node.
        // Every tick, with no dirty flag, because a client that connects mid-block asks for
        // nothing and is simply told.
        if (Networked)
            foreach (var (peer, player) in _players)
                if (player.Blocking != _shownBlocking.GetValueOrDefault(peer))
                {
                    // Recorded before sending, so only changes go out. A peer with no entry reads
                    // as not blocking, so a player who joins without blocking sends nothing.
                    _shownBlocking[peer] = player.Blocking;
                    Rpc(nameof(PlayerBlocking), peer, player.Blocking);
                }

        // The bow is drawn on everyone's screen, not just the holder's. The arrow was
        // already a node of its own, spawned for everybody in the same call that spawned
        // the player, and it was fired at the very spot the authority's own bow glows. A
        // draw is requested as often as a frame a networked machine gets around to asking,
        // so where the bow is held has no rhythm for a remote player's copy to keep to.
        if (Networked)
            foreach (var (peer, player) in _players)
                if (player.AimingBow != _shownAiming.GetValueOrDefault(peer))
                {
                    _shownAiming[peer] = player.AimingBow;
                    Rpc(nameof(PlayerAiming), peer, player.AimingBow);
                }

        TickMills(delta);
        // Autosave on the host, where all the state lives.
        _autosaveTimer += delta;
        // The timer resets to zero rather than subtracting, so any overshoot is dropped and each
        // interval runs a little long.
        if (_autosaveTimer >= Main.AutosaveSeconds)
        {
            _autosaveTimer = 0;
            SaveNow();
        }

        _regrowTimer += delta;
        if (_regrowTimer >= 1.0)
        {
            _regrowTimer = 0;
            var regrown = Changes.Regrow(Main.Clock.ElapsedSeconds);
            if (regrown.Count > 0)
            {
                foreach (var id in regrown) Main.Terrain.SetNodeVisible(id, true);
                // Regrown nodes everywhere, in one message: a frozen wood on one screen reads.
                if (Networked) Rpc(nameof(NodesRegrown), regrown.ToArray());
            }
        }

        // Props and cover do not hold up anything a player stands on, so anything they
        // cantilevered over has fallen since someone went, changed trees, died, or logged
        // off. Dropping an item does the same from underneath, so the check is repeated
        // while things remain.
        _crumbleTimer += delta;
        if (_crumbleTimer >= 1.0)
        {
            _crumbleTimer = 0;
            CrumbleUnsupported();
        }

        _pickupTimer += delta;
        if (_pickupTimer >= 0.2)
        {
            _pickupTimer = 0;
            PickUpDrops();
        }

        TickCombat(delta);

        var terrain = Main?.WorldTerrain;
        if (terrain != null)
            foreach (var player in _players.Values)
            {
                var p = player.GlobalPosition;
                float ground = terrain.HeightAt(p.X, p.Z);
                // A player is lifted only when more than WaveAboveGround below the ground, over
                // ground above zero, and outside an open cave. Velocity is zeroed so the fall does
                // not carry on from the new spot.
                if (p.Y < ground - WaveAboveGround && ground > 0 && !InOpenCave(terrain, p))
                {
                    player.GlobalPosition = new Vector3(p.X, ground + 1, p.Z);
                    player.Velocity = Vector3.Zero;
                }
            }

        // With no peers, snapshots and the clock sync are both skipped. Everything above still
        // runs for a lone host.
        if (!Networked || Multiplayer.GetPeers().Length == 0) return;
        _snapshotTimer += delta;
        if (_snapshotTimer >= SnapshotInterval)
        {
            _snapshotTimer = 0;
            // Taken once so every parallel array shares the same order. Index i in each array is
            // the same player.
            var list = _players.Values.ToArray();
            Rpc(nameof(Snapshot),
                list.Select(p => p.PeerId).ToArray(),
                list.Select(p => p.GlobalPosition).ToArray(),
                list.Select(p => p.Velocity).ToArray(),
                list.Select(p => p.Yaw).ToArray(),
                list.Select(p => p.HeadYaw).ToArray(),
                HealthFractions(list));
        }

        // Time moves on every machine by the same rule, but at the odd pace the fast
        // clock left it at and then by whatever was in its way. The host says where it
        // is occasionally; each lands within a couple of seconds of it.
        _clockTimer += delta;
        if (_clockTimer >= ClockInterval)
        {
            _clockTimer = 0;
            var clock = Main!.Clock;
            Rpc(nameof(SyncClock), clock.Hours, clock.ElapsedSeconds, clock.TimeScale);
        }
    }

    public void Gather(long nodeId, bool? byHand = null, Vector3? aim = null)
    {
        // byHand goes over the wire as 0 for null, 1 for true and 2 for false. aim goes with its
        // own flag because Vector3.Zero is sent when there is none.
        if (IsHost) HandleGather(LocalId, nodeId, byHand, aim);
        else RpcId(1, nameof(RequestGather), nodeId, byHand == null ? 0 : byHand.Value ? 1 : 2,
            aim ?? Vector3.Zero, aim != null);
    }

    // The swing lands when the blade reaches the trunk, not when the key went down.

    // After a moment, or at once.
    private void Later(float seconds, System.Action action)
    {
        // Zero or a negative delay runs the action now, on this call.
        if (seconds <= 0) action();
        else GetTree().CreateTimer(seconds).Timeout += action;
    }

    // The axe goes in wherever the wood was actually hit: this is what turns a millipixel
    // spot on a sprite into somewhere a blade can land.
    private void ImpactEverywhere(long nodeId, Vector3 at, Vector3 from, Material material, float delay)
    {
        Main!.Terrain.Impact(nodeId, at, from, material, delay);
        // Unreliable: a lost packet loses only the effect, because no state depends on it.
        if (Networked) Rpc(nameof(Impact), nodeId, at, from, (int)material, delay);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void Impact(long nodeId, Vector3 at, Vector3 from, int material, float delay) =>
        Main!.Terrain.Impact(nodeId, at, from, (Material)material, delay);

    public void Craft(string recipeId)
    {
        if (IsHost) HandleCraft(LocalId, recipeId);
        else RpcId(1, nameof(RequestCraft), recipeId);
    }

    private void HandleGather(long peer, long nodeId, bool? byHand, Vector3? aim = null)
    {
        // An unknown peer, or one without state, is ignored without a reply.
        if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var state))
            return;

        // Not while treading water: getting a fist or an axe free at the wood trail the
        // arm through the lake to get there, and nothing looked like it had been.
        if (player.Swimming) return;
        // Not while already mid-swing: the wind-up and the recovery are the swing, and a
        // second strike in the middle of one read as the arm snapping back to its start.
        if (player.HeavySwinging) return;

        // A swing takes a moment, and the client is counting it down too. This does not wait
        // out what their count should be: the ground never stops, and refusing anywhere near
        // it stops them felling a tree through the day.
        if (!RateLimit(peer, 450, nameof(HandleGather))) return;

        var data = Main!.Data;
        // The node id carries its cell, and the placement is regenerated from the world here
        // rather than taken from the client.
        var (cellX, cellZ) = PropPlacement.CellOf(nodeId);
        if (VegetationScatter.At(Main.WorldTerrain!, cellX, cellZ) is not { } placed) return;
        if (!data.ResourceNodes.TryGetValue(VegetationScatter.KindId(placed.Kind), out var def)) return;

        // Reach is measured from where the wood stands, not where its post is driven in. The
        // chop and the strike both say the trunk is too far from the trunk, because only one
        // of them had been told about the lean.
        var gap = new Vector2(placed.X - player.GlobalPosition.X, placed.Z - player.GlobalPosition.Z);
        // Reach is reduced by the trunk's surface distance, so a thick tree can be reached from
        // farther off.
        if (gap.Length() - Main.Terrain.Surface(placed) > GatherReach) return;

        // Checked after reach, so a player out of reach is not told the node is empty.
        if (Changes.IsDepleted(nodeId))
        {
            Tell(peer, "Redan tomt");
            return;
        }

        var (yields, _, _, tellMessage) = Rules.Action(data, def, state.Inventory, byHand);
        if (yields == null)
        {
            Tell(peer, tellMessage ?? "");
            return;
        }

        // Where the swing lands, and so what the camera and the sound watch: the trunk. Only
        // when the node is a free tree and what they swung at is looking at it - aiming at a
        // boulder and looking at a tree are a pair.
        var struck = new Vector3(placed.X, placed.Y, placed.Z);
        // Aim counts only if it lies within the trunk's body radius plus 0.5 and within
        // GatherReach of the player. A zero vector is treated as no aim, which matches how the
        // client encodes an absent one.
        if (def.Pieces && aim is Vector3 want && want != Vector3.Zero
            && new Vector2(want.X - placed.X, want.Z - placed.Z).Length() <= Main.Terrain.BodyRadius(placed) + 0.5f
            && new Vector2(want.X - player.GlobalPosition.X, want.Z - player.GlobalPosition.Z).Length() <= GatherReach)
            struck = want;
        else
            // No blow came in, or didn't land on this wood, or not where they stood, or it
            // missed the standing trunk and drifted out to its topple. This one will be judged
            // at the node and not here: aim belongs to the swing it was asked for, and keeping
            // it past the timer would let the client count steer a blow after it had landed -
            // the trunk under, not where you leaned.
            aim = null;

        // Felling a tree takes an axe before it shows anything: the chopping begins with the
        // swing, the way a hand gathering a berry begins. A modal wait is over.
        if (def.Tool != null && ReferenceEquals(yields, def.Yields))   // the tool's own swing, not a bare hand's
        {
            UpdateHand(peer, def.Tool);
            // The axe is lifted at the beginning, not at the blow - HeavySwinging counts the
            // whole thing from here, which is what the second key-press measures.
            string action = def.Tool == "pickaxe" ? "pick" : "chop";
            player.PlayAction(action, struck);
            if (Networked) Rpc(nameof(PlayerAction), peer, action, struck);
            // The delay is the swing being judged. A next attempt earlier than this needs
            // HeavySwinging's own guard too.
            const float lands = 0.55f;
            ImpactEverywhere(nodeId, struck, player.GlobalPosition + Vector3.Up * 1.3f,
                action == "pick" ? Material.Stone : Material.Wood, lands);
            Later(lands, () =>
            {
                Work(peer, player, state, placed, def, nodeId, byHand);
                // Work only trains the skill on these: a deposit breaks where the blade lands, a
                // boulder is hewn open.
                if (def.Pieces) StrikeDeposit(peer, placed, nodeId, struck);
                else if (def.Hewn) HewBoulder(peer, player, placed, nodeId, struck);
            });
            return;
        }

        player.PlayAction("gather", struck);
        if (Networked) Rpc(nameof(PlayerAction), peer, "gather", struck);
        Work(peer, player, state, placed, def, nodeId, byHand);
    }

    // A swing that hit nothing: another touch of the axe for whoever dealt it, and, because
    // nobody can see a hand that left the screen before they did, a sound for everyone else.
    // The arm arrives where it will be from, not where it was left, so its motion says which
    // side it came from: a swing the camera can dodge the nose of says so by not coming
    // near it, not by the client having told itself no.
    private void Miss(long peer, Vector3 blade)
    {
        Tell(peer, "Bom");
        if (Networked) Rpc(nameof(Whoosh), blade);
        SoundBank.Play(this, "whoosh", blade, -8f, 1f);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void Whoosh(Vector3 at) => SoundBank.Play(this, "whoosh", at, -8f, 1f);
    private void Work(long peer, Player player, (Inventory, SkillSet) state, PropPlacement placed,
        ResourceNodeDef def, long nodeId, bool? byHand)
    {
        var data = Main!.Data;
        var (inventory, skills) = state;
        var outcome = Rules.Gather(data, def, inventory, skills, _random, byHand);
        if (!outcome.Ok) { Tell(peer, outcome.Message); return; }

        double respawnAt = def.RespawnHours / 24.0 * Main.Clock.DayLengthSeconds;
        // Hit is only counted when the outcome uses up the node. Here the respawn is passed as a
        // span, for example 6 hours of a 1200 s day is 300 s, next to the current time.
        bool depleted = outcome.UsesUpNode && Changes.Hit(nodeId, def.Hits,
            Main.Clock.ElapsedSeconds, respawnAt);
        string message = def.Log != null && outcome.UsesUpNode
            ? depleted ? "Trädet faller!" : $"Hugg {Changes.HitsOn(nodeId)}/{def.Hits}"
            : outcome.Message;
        // An empty message with no level-up sends nothing at all.
        if (message != "" || outcome.LevelUp)
            Tell(peer, outcome.LevelUp ? $"{message} · {data.Skills[outcome.Skill!].Name} {skills.Level(outcome.Skill!)}!" : message);
        if (depleted)
        {
            // The tree falls over rather than blinking away; the node itself respawns
            // later, like any other resource node. Everyone: a tree dropped on one
            // player's screen only has a felling on the other real terrain, and that
            // terrain is what is stood on.
            var from = player.GlobalPosition;
            Main.Terrain.FellTree(nodeId, from);
            Main.Terrain.SetNodeVisible(nodeId, false);
            if (Networked) Rpc(nameof(NodeDepleted), nodeId, from, 0f);
            RecheckAnchors(new Vector3(placed.X, placed.Y, placed.Z), 4f);
            // The trunk lies where it fell, falling away from whoever felled it.
            if (def.Log != null)
                SetLogEverywhere(Logs.Fell(Changes.NextLogId(), def, placed.X, placed.Y, placed.Z,
                    from.X, from.Z, placed.Scale, TerrainWorld.Girth(placed), nodeId),
                    falling: true, new Vector3(placed.X - from.X, 0, placed.Z - from.Z));
        }

        // The hand keeps the tool only after a swing that used up the node. Otherwise it is
        // cleared.
        UpdateHand(peer, def.Tool != null && outcome.UsesUpNode ? def.Tool : null);
        SendState(peer);
    }

    // Chopping a felled tree up into ready-to-use logs.

    public void ChopLog(long logId)
    {
        if (IsHost) HandleChopLog(LocalId, logId);
        else RpcId(1, nameof(RequestChopLog), logId);
    }

    private void HandleChopLog(long peer, long logId)
    {
        if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var state))
            return;

        // Not while treading water: getting a fist or an axe free at the wood trail the
        // arm through the lake to get there, and nothing looked like it had been.
        if (player.Swimming) return;

        if (!RateLimit(peer, 450, nameof(HandleChopLog))) return;

        var data = Main!.Data;
        // An unknown log, or one whose prop has no definition, is ignored.
        if (Changes.Log(logId) is not { } log || !data.ResourceNodes.TryGetValue(log.Prop, out var def)) return;

        var p = player.GlobalPosition;
        var (piece, distance) = log.Nearest(p.X, p.Z);
        // A negative index means no piece was found.
        if (piece < 0 || distance > GatherReach) return;

        // Without a fitting tool, no swing is played, and Logs.Chop is asked only for its message.
        if (Rules.BestTool(data, state.Inventory, def.Tool ?? "axe") == null)
        {
            Tell(peer, Logs.Chop(data, def, log, state.Inventory, state.Skills, _random, p.X, p.Z).Message);
            return;
        }

        // The swing aims at the nearest piece, on the ground beneath it.
        var (cx, cz) = log.PieceCenter(piece);
        // The Y value is the terrain height at the piece's centre, not the log's own height.
        var struck = new Vector3(cx, Main.WorldTerrain!.HeightAt(cx, cz), cz);
        UpdateHand(peer, def.Tool);
        player.PlayAction("chop", struck);
        if (Networked) Rpc(nameof(PlayerAction), peer, "chop", struck);
        Later(0.55f, () => WorkLog(peer, player, state, log, def, piece));
    }

    // The blow lands on the log as it lies now: what a cut section yields falls where the section
    // was, and a log cut through in the middle falls apart into its sections.
    private void WorkLog(long peer, Player player, (Inventory Inventory, SkillSet Skills) state, FelledLog log,
        ResourceNodeDef def, int piece)
    {
        // The log may have been cut up, or the chopper gone, while the axe was in the air.
        if (!IsInstanceValid(player) || Changes.Log(log.Id) is not { } lying) return;
        var data = Main!.Data;
        var (x, z) = lying.PieceCenter(piece);
        var outcome = Logs.Chop(data, def, lying, state.Inventory, state.Skills, _random, x, z);
        if (outcome.Message != "" || outcome.LevelUp)
            Tell(peer, outcome.LevelUp ? $"{outcome.Message} · {data.Skills[outcome.Skill!].Name} {state.Skills.Level(outcome.Skill!)}!" : outcome.Message);
        if (!outcome.Ok) return;

        var (cx, cy, cz) = lying.PieceCenter3(outcome.CutPiece);
        var at = new Vector3(cx, cy, cz);
        ImpactEverywhere(TerrainWorld.NoNode, at, player.GlobalPosition + Vector3.Up * 1.3f, Material.Wood, 0f);
        foreach (var (item, amount) in outcome.Items) AddDropEverywhere(item, amount, at);
        if (outcome.Log is not { } rest) RemoveLogEverywhere(log.Id);
        else if (ContiguousRun(rest.Left))
        {
            SetLogEverywhere(rest);
            Main.Terrain.PushLog(rest.Id, at, at - player.GlobalPosition);
        }
        else
        {
            // The sections either side of the gap no longer hold together: each goes its own way,
            // nudged away from the cut.
            RemoveLogEverywhere(log.Id);
            foreach (var part in Logs.Split(rest, Changes.NextLogId))
            {
                var (px, _, pz) = part.PieceCenter3(0);
                SetLogEverywhere(part, push: new Vector3(px - cx, 0, pz - cz).Normalized() * 0.5f, loose: true);
            }
        }
        SendState(peer);
    }

    // True when the set bits are one unbroken run, e.g. 0b0110 but not 0b0101.
    private static bool ContiguousRun(int bits)
    {
        bits >>= System.Numerics.BitOperations.TrailingZeroCount(bits);
        return (bits & (bits + 1)) == 0;
    }

    private void SetLogEverywhere(FelledLog log, bool falling = false, Vector3? push = null, bool loose = false)
    {
        Main!.Terrain.AddLog(log, falling, push, loose);

        // The copy terrain kept is the one that is lying there, not the one about to be
        // thrown: `AddLog` may already have put it in motion, and saving this one would
        // bring an empty site back standing on top of its own log at night. Correcting
        // it in place matters more than moving its pose through `Changes`: the trunk
        // roll comes off the log's own id, which is not the site's.
        log = Main.Terrain.CurrentLog(log.Id) ?? log;
        Changes.SetLog(log);
        if (Networked) SendLog(log, falling);
    }

    private void SimulateLogs()
    {
        var terrain = Main!.Terrain;
        terrain.SimulatesLogs = true;
        // Each move is recorded, so the save restores this timber where it stopped.
        terrain.LogMoving += (id, pose) =>
        {
            // Only a log already recorded has its pose stored, but the move is forwarded to
            // clients either way.
            if (Changes.Log(id) is { } log)
                Changes.SetLog(TerrainWorld.WithPose(log, pose));
            if (Networked) Rpc(nameof(LogMoved), id, pose);
        };
        terrain.LogSettled += log =>
        {
            Changes.SetLog(log);
            if (Networked) SendLog(log, false);
        };
    }

    /// <summary>
    /// Poses are unreliable but ordered, so a lost one is skipped rather than replayed late.
    /// LogSettled then sends the resting log reliably.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    private void LogMoved(long id, Transform3D pose) => Main!.Terrain.MoveLog(id, pose);

    // Nothing standing is cut down: what goes is the record of it and its stand-in.
    private void RemoveLogEverywhere(long id)
    {
        Changes.RemoveLog(id);
        Main!.Terrain.RemoveLog(id);
        if (Networked) Rpc(nameof(LogRemoved), id);
    }

    // One sending covers everyone and a late joiner alike, because a log carries every fact
    // of what was cut off it: its log trunk (`Roll`) is how the joiner's own copy hangs in
    // `_logTrunks` at all rather than rendering the wrong rung of the family.
    private void SendLog(FelledLog log, bool falling = false, long? only = null)
    {
        // The order must match the indices LogSet reads back: falling is at 9, Roll at 10 and Tree
        // at 11.
        var data = new Godot.Collections.Array
        {
            log.Id, log.Prop, new Vector3(log.X, log.Y, log.Z),
            new Vector3(log.DirX, log.DirY, log.DirZ), log.Length, log.Radius,
            log.Pieces, log.Left, log.Hits, falling, log.Roll, log.Tree
        };
        // A given peer gets the log on its own, for a late joiner. Otherwise everyone gets it.
        if (only is long p) RpcId(p, nameof(LogSet), data);
        else Rpc(nameof(LogSet), data);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    private void RequestChopLog(long logId)
    {
        // The peer comes from the sender id, not from an argument, so a client can only chop as
        // itself.
        if (IsHost) HandleChopLog(Multiplayer.GetRemoteSenderId(), logId);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void LogSet(Godot.Collections.Array a)
    {
        var point = (Vector3)a[2];
        var direction = (Vector3)a[3];
        // DirY travels inside the vector at a[3] but is passed after Hits, because the constructor
        // takes it there.
        var log = new FelledLog((long)a[0], (string)a[1], point.X, point.Y, point.Z,
            direction.X, direction.Z, (float)a[4], (float)a[5], (int)a[6], (int)a[7], (int)a[8],
            direction.Y, (float)a[10], (long)a[11]);
        // Clients record the log before adding it. Unlike the host, they do not read a pose back
        // from the terrain.
        Changes.SetLog(log);
        Main!.Terrain.AddLog(log, (bool)a[9]);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void LogRemoved(long id)
    {
        Changes.RemoveLog(id);
        Main!.Terrain.RemoveLog(id);
    }
}
