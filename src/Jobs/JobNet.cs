using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DvergrAllies.Jobs
{
    // The wire. A client never moves a Dverger and never hands one a tool by
    // itself: every change is a request to the peer that owns that Dverger's ZDO,
    // and the owner checks it and applies it.
    //
    // A tool hand-over is a two-step commit: the owner records the offer, the
    // tamer then takes the tool out of his inventory, and only on his word does
    // the owner hand it to the Dverger.
    public static class JobNet
    {
        public const string RpcOrder = "DvergrAllies_JobOrder";
        public const string RpcToolGive = "DvergrAllies_ToolGive";
        public const string RpcToolAck = "DvergrAllies_ToolAck";
        public const string RpcToolConfirm = "DvergrAllies_ToolConfirm";
        public const string RpcToolReturn = "DvergrAllies_ToolReturn";
        public const string RpcSay = "DvergrAllies_JobSay";

        private static readonly RateLimiter limiter = new RateLimiter(10);

        // The tamer's end of a hand-over: ticket to what he lent and to whom.
        private static readonly Dictionary<long, (ZDOID Dverger, JobTool Tool)> myGifts =
            new Dictionary<long, (ZDOID, JobTool)>();

        // The owner's end: ticket to what is offered and to whom, and since when.
        private static readonly Dictionary<long, (ZDOID Dverger, JobTool Tool, float At)> pending =
            new Dictionary<long, (ZDOID, JobTool, float)>();

        private static ZRoutedRpc registeredOn;

        // The handlers outlive the session (ZRoutedRpc instances come and go);
        // sign them up again when a new one appears.
        public static void EnsureRegistered()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null || r == registeredOn)
            {
                return;
            }
            r.Register<ZPackage>(RpcOrder, OnOrder);
            r.Register<ZPackage>(RpcToolGive, OnToolGive);
            r.Register<ZPackage>(RpcToolAck, OnToolAck);
            r.Register<ZPackage>(RpcToolConfirm, OnToolConfirm);
            r.Register<ZPackage>(RpcToolReturn, OnToolReturn);
            r.Register<string>(RpcSay, OnSay);
            registeredOn = r;
            // Tickets belong to one session; they must not pair with the next one's.
            myGifts.Clear();
            pending.Clear();
        }

        private static void SendToOwner(ZDOID dvergr, string rpc, ZPackage pkg)
        {
            EnsureRegistered();
            ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(dvergr) : null;
            long owner = z != null ? z.GetOwner() : 0L;
            if (owner == 0)
            {
                owner = ZRoutedRpc.instance.GetServerPeerID();
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, rpc, pkg);
        }

        public static void SendOrder(ZDOID dvergr, JobKind kind, string arg, Vector3 post, string chest)
        {
            var pkg = new ZPackage();
            pkg.Write(dvergr);
            pkg.Write((int)kind);
            pkg.Write(arg ?? "");
            pkg.Write(post);
            pkg.Write(chest ?? "");
            pkg.Write(0);
            SendToOwner(dvergr, RpcOrder, pkg);
        }

        public static void GiveTool(ZDOID dvergr, ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null)
            {
                return;
            }
            // Unique across a session: a ticket from before a reconnect must not
            // settle a hand-over that belongs to the new session.
            long ticket = DateTime.UtcNow.Ticks ^ UnityEngine.Random.Range(1, int.MaxValue);
            var tool = new JobTool { Prefab = item.m_dropPrefab.name, Quality = item.m_quality, Durability = item.m_durability };
            myGifts[ticket] = (dvergr, tool);
            var pkg = new ZPackage();
            pkg.Write(dvergr);
            pkg.Write(ticket);
            pkg.Write(tool.Format());
            pkg.Write(0);
            SendToOwner(dvergr, RpcToolGive, pkg);
        }

        public static void TakeToolBack(ZDOID dvergr)
        {
            var pkg = new ZPackage();
            pkg.Write(dvergr);
            pkg.Write(0);
            SendToOwner(dvergr, RpcToolReturn, pkg);
        }

        // Finds the Dverger on its owner and what the caller may ask of it. A
        // request that reached a peer that does not own it is passed on once.
        private static DvergrJobs Resolve(long sender, ZDOID dvergr, string rpc, ZPackage original,
            int hops, out string refusal)
        {
            refusal = null;
            if (!limiter.Allow(sender, Time.realtimeSinceStartupAsDouble))
            {
                refusal = null;
                return null;
            }
            if (!ConfigManager.EnableJobs.Value)
            {
                refusal = DvergrText.Packed("$dva_net_jobs_off");
                return null;
            }
            GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(dvergr) : null;
            ZNetView nview = obj != null ? obj.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(dvergr) : null;
                long owner = z != null ? z.GetOwner() : 0L;
                if (hops < 1 && owner != 0L && owner != ZDOMan.GetSessionID())
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, rpc, Rehop(rpc, original));
                    return null;
                }
                refusal = DvergrText.Packed("$dva_net_out_of_reach");
                return null;
            }
            var jobs = obj.GetComponent<DvergrJobs>();
            if (jobs == null || jobs.m_tame == null || !jobs.m_tame.IsTamed())
            {
                refusal = DvergrText.Packed("$dva_net_only_tamed");
                return null;
            }
            Player player = PlayerOf(sender);
            if (player == null)
            {
                refusal = DvergrText.Packed("$dva_net_nobody");
                return null;
            }
            if (Vector3.Distance(player.transform.position, obj.transform.position) > 10f)
            {
                refusal = DvergrText.Packed("$dva_net_stand_near");
                return null;
            }
            if (ConfigManager.OnlyTamerCanAssign.Value)
            {
                long tamer = jobs.Z.GetLong(JobKeys.Tamer, 0L);
                if (tamer != 0L && tamer != player.GetPlayerID())
                {
                    refusal = DvergrText.Packed("$dva_net_tamer_only");
                    return null;
                }
            }
            return jobs;
        }

        // Passes a request whose Dverger is not here to the one whose it is.
        private static ZPackage Rehop(string rpc, ZPackage original)
        {
            original.SetPos(0);
            var copy = new ZPackage();
            copy.Write(original.ReadZDOID());
            if (rpc == RpcOrder)
            {
                copy.Write(original.ReadInt());
                copy.Write(original.ReadString());
                copy.Write(original.ReadVector3());
                copy.Write(original.ReadString());
            }
            else if (rpc == RpcToolGive)
            {
                copy.Write(original.ReadLong());   // ticket
                copy.Write(original.ReadString()); // the tool
            }
            else if (rpc == RpcToolConfirm)
            {
                copy.Write(original.ReadLong());
                copy.Write(original.ReadBool());
            }
            copy.Write(original.ReadInt() + 1);
            return copy;
        }

        private static Player PlayerOf(long peer)
        {
            if (peer == ZDOMan.GetSessionID() || (ZRoutedRpc.instance != null && peer == ZRoutedRpc.instance.m_id))
            {
                return Player.m_localPlayer;
            }
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetOwner() == peer)
                {
                    return p;
                }
            }
            return null;
        }

        private static void Reply(long peer, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (peer == ZDOMan.GetSessionID())
            {
                OnSay(peer, text);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcSay, text);
        }

        // A refusal is text by name, so the peer speaks it in its own language.
        private static void OnSay(long sender, string text)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, DvergrText.Unpack(text));
        }

        private static void OnOrder(long sender, ZPackage pkg)
        {
            try
            {
                ZDOID dvergr = pkg.ReadZDOID();
                var kind = (JobKind)pkg.ReadInt();
                string arg = pkg.ReadString();
                Vector3 post = pkg.ReadVector3();
                string chest = pkg.ReadString();
                int hops = pkg.ReadInt();

                DvergrJobs jobs = Resolve(sender, dvergr, RpcOrder, pkg, hops, out string refusal);
                if (jobs == null)
                {
                    Reply(sender, refusal);
                    return;
                }
                Player by = PlayerOf(sender);
                string bad = Validate(jobs, kind, arg, post, chest, by);
                if (bad != null)
                {
                    Reply(sender, bad);
                    return;
                }
                jobs.ApplyOrder(kind, arg, post, chest, by.GetPlayerID(), by);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"[Jobs] a job order could not be read: {ex.Message}");
            }
        }

        // Re-checks every order here, on the owner's side: a client that fakes its
        // UI still cannot give a tame Dverger a post far from the player, a chest
        // far from its post, or more workers than the cap allows.
        private static string Validate(DvergrJobs jobs, JobKind kind, string arg, Vector3 post,
            string chest, Player by)
        {
            if (!Enum.IsDefined(typeof(JobKind), kind))
            {
                return DvergrText.Packed("$dva_net_unknown_job");
            }
            if (JobRules.NeedsArg(kind) && JobTargets.For(kind, arg).Count == 0)
            {
                return DvergrText.Packed("$dva_net_nothing_called", arg);
            }
            if (JobRules.IsWork(kind) && Vector3.Distance(post, by.transform.position) > 12f)
            {
                return DvergrText.Packed("$dva_net_post_here");
            }
            if (JobRules.NeedsChest(kind))
            {
                ChestKey key = ChestKey.Parse(chest);
                if (!key.Valid)
                {
                    return DvergrText.Packed("$dva_menu_pick_chest");
                }
                if (Vector3.Distance(new Vector3(key.X, key.Y, key.Z), post) > ConfigManager.WorkRadius.Value + 1f)
                {
                    return DvergrText.Packed("$dva_net_chest_far");
                }
            }
            // The cap on working hands per player, counted here on the owner. A
            // Dverger that is already working does not count against its own
            // re-assignment.
            int cap = ConfigManager.MaxWorkersPerPlayer.Value;
            if (cap > 0 && JobRules.IsWork(kind) && !JobRules.IsWork(jobs.Kind))
            {
                int theirs = UnityEngine.Object.FindObjectsByType<DvergrJobs>(FindObjectsSortMode.None)
                    .Count(j => j != jobs && JobRules.IsWork(j.Kind) && j.Z != null
                        && j.Z.GetLong(JobKeys.Tamer, 0L) == by.GetPlayerID());
                if (theirs >= cap)
                {
                    return DvergrText.Packed("$dva_net_worker_limit", theirs.ToString(), cap.ToString());
                }
            }
            return null;
        }

        private static void OnToolGive(long sender, ZPackage pkg)
        {
            long ticket = 0;
            try
            {
                ZDOID dvergr = pkg.ReadZDOID();
                ticket = pkg.ReadLong();
                JobTool tool = JobTool.Parse(pkg.ReadString());
                int hops = pkg.ReadInt();

                DvergrJobs jobs = Resolve(sender, dvergr, RpcToolGive, pkg, hops, out string refusal);
                if (jobs == null)
                {
                    if (refusal != null)
                    {
                        Ack(sender, ticket, false, refusal);
                    }
                    return;
                }
                if (tool.IsEmpty)
                {
                    Ack(sender, ticket, false, DvergrText.Packed("$dva_net_not_tool"));
                    return;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(tool.Prefab);
                string skill = prefab != null ? DvergrJobs.SkillOf(prefab.GetComponent<ItemDrop>()?.m_itemData) : null;
                if (skill != "Axes" && skill != "Pickaxes" && skill != "Fishing" && skill != "Bows")
                {
                    Ack(sender, ticket, false, DvergrText.Packed("$dva_net_tool_kinds"));
                    return;
                }
                if (!jobs.Tool.IsEmpty)
                {
                    Ack(sender, ticket, false, DvergrText.Packed("$dva_net_has_tool"));
                    return;
                }
                if (jobs.Z.GetString(JobKeys.ToolPending, "").Length > 0)
                {
                    Ack(sender, ticket, false, DvergrText.Packed("$dva_net_handover_busy"));
                    return;
                }
                // Recorded before the tamer is answered, so a hand-over whose
                // answer is lost is still settled later. Only the peer that offered
                // it may confirm or cancel it.
                jobs.Z.Set(JobKeys.ToolFrom, sender);
                jobs.Z.Set(JobKeys.ToolPending, $"{ticket}|{tool.Format()}");
                pending[ticket] = (dvergr, tool, Time.realtimeSinceStartup);
                Ack(sender, ticket, true, "");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"[Jobs] a tool hand-over could not be read: {ex.Message}");
                if (ticket != 0)
                {
                    Ack(sender, ticket, false, DvergrText.Packed("$dva_net_handover_failed"));
                }
            }
        }

        private static void Ack(long peer, long ticket, bool ok, string why)
        {
            var pkg = new ZPackage();
            pkg.Write(ticket);
            pkg.Write(ok);
            pkg.Write(why ?? "");
            if (peer == ZDOMan.GetSessionID())
            {
                pkg.SetPos(0);
                OnToolAck(peer, pkg);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcToolAck, pkg);
        }

        private static void OnToolAck(long sender, ZPackage pkg)
        {
            long ticket = pkg.ReadLong();
            bool ok = pkg.ReadBool();
            string why = pkg.ReadString();
            if (!myGifts.TryGetValue(ticket, out (ZDOID Dverger, JobTool Tool) gift))
            {
                return;
            }
            myGifts.Remove(ticket);
            if (!ok)
            {
                OnSay(sender, why);
                return;
            }
            // The tool leaves the tamer's inventory only once the owner has
            // accepted the offer.
            bool taken = false;
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                ItemDrop.ItemData held = player.GetInventory().GetAllItems().FirstOrDefault(i =>
                    i.m_dropPrefab != null && i.m_dropPrefab.name == gift.Tool.Prefab
                    && i.m_quality == gift.Tool.Quality && Mathf.Abs(i.m_durability - gift.Tool.Durability) < 0.01f);
                if (held != null)
                {
                    if (player.IsItemEquiped(held))
                    {
                        player.UnequipItem(held, false);
                    }
                    taken = player.GetInventory().RemoveItem(held);
                }
            }
            var done = new ZPackage();
            done.Write(gift.Dverger);
            done.Write(ticket);
            done.Write(taken);
            done.Write(0);
            SendToOwner(gift.Dverger, RpcToolConfirm, done);
            if (!taken)
            {
                OnSay(sender, DvergrText.Packed("$dva_net_tool_gone"));
            }
        }

        private static void OnToolConfirm(long sender, ZPackage pkg)
        {
            try
            {
                ZDOID dvergr = pkg.ReadZDOID();
                long ticket = pkg.ReadLong();
                bool commit = pkg.ReadBool();
                int hops = pkg.ReadInt();

                GameObject obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(dvergr) : null;
                DvergrJobs jobs = obj != null ? obj.GetComponent<DvergrJobs>() : null;
                if (jobs == null || !jobs.m_nview.IsOwner())
                {
                    ZDO z = ZDOMan.instance.GetZDO(dvergr);
                    long owner = z != null ? z.GetOwner() : 0L;
                    if (hops < 1 && owner != 0L && owner != ZDOMan.GetSessionID())
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcToolConfirm, Rehop(RpcToolConfirm, pkg));
                    }
                    return;
                }
                if (jobs.Z.GetLong(JobKeys.ToolFrom, 0L) != sender)
                {
                    return;
                }
                Settle(jobs, ticket, commit);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"[Jobs] a tool confirmation could not be read: {ex.Message}");
            }
        }

        // One end of the deal in. A ticket that is not the current one is old
        // news and is ignored.
        private static void Settle(DvergrJobs jobs, long ticket, bool commit)
        {
            string current = jobs.Z.GetString(JobKeys.ToolPending, "");
            int bar = current.IndexOf('|');
            if (bar <= 0 || current.Substring(0, bar) != ticket.ToString(CultureInfo.InvariantCulture))
            {
                return;
            }
            JobTool offered = JobTool.Parse(current.Substring(bar + 1));
            jobs.Z.Set(JobKeys.ToolPending, "");
            pending.Remove(ticket);
            if (commit && !offered.IsEmpty)
            {
                jobs.Z.Set(JobKeys.Tool, offered.Format());
            }
            ConfigManager.LogJobs($"{jobs.name}: tool hand-over {ticket} {(commit ? "committed: " + offered.Prefab : "cancelled")}");
        }

        // Run by the owner on its own pass: an offer that the tamer has not
        // confirmed within the bound is settled as cancelled.
        private const float pendingLivenessSeconds = 30f;
        internal static void SettleStale(DvergrJobs jobs)
        {
            string current = jobs.Z != null ? jobs.Z.GetString(JobKeys.ToolPending, "") : "";
            if (current.Length == 0)
            {
                return;
            }
            int bar = current.IndexOf('|');
            if (bar <= 0 || !long.TryParse(current.Substring(0, bar), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticket))
            {
                jobs.Z.Set(JobKeys.ToolPending, "");
                return;
            }
            if (!pending.TryGetValue(ticket, out (ZDOID Dverger, JobTool Tool, float At) offer))
            {
                // Left by a session that ended without settling it: its clock
                // starts now.
                pending[ticket] = (ZDOID.None, JobTool.Parse(current.Substring(bar + 1)), Time.realtimeSinceStartup);
                return;
            }
            if (Time.realtimeSinceStartup - offer.At > pendingLivenessSeconds)
            {
                Settle(jobs, ticket, false);
            }
        }

        private static void OnToolReturn(long sender, ZPackage pkg)
        {
            try
            {
                ZDOID dvergr = pkg.ReadZDOID();
                int hops = pkg.ReadInt();

                DvergrJobs jobs = Resolve(sender, dvergr, RpcToolReturn, pkg, hops, out string refusal);
                if (jobs == null)
                {
                    Reply(sender, refusal);
                    return;
                }
                Player to = PlayerOf(sender);
                if (jobs.Tool.IsEmpty)
                {
                    Reply(sender, DvergrText.Packed("$dva_net_no_tool"));
                    return;
                }
                if (!jobs.DropTool(to != null ? (Vector3?)to.transform.position : null))
                {
                    Reply(sender, DvergrText.Packed("$dva_net_tool_stuck"));
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"[Jobs] a tool return could not be read: {ex.Message}");
            }
        }
    }

    // Reports what a job did to the Dverger's stats, credited to its tamer.
    public static class JobStats
    {
        private static long Tamer(DvergrJobs j)
        {
            return j.Z == null ? 0L : j.Z.GetLong(JobKeys.Tamer, 0L);
        }

        public static void Worked(DvergrJobs j, JobKind k)
        {
            DvergrStatsStore.ReportJob(k == JobKind.Miner ? "mined" : "felled", j.Arg, 1, Tamer(j));
        }

        public static void Deposited(DvergrJobs j, string item, int n)
        {
            DvergrStatsStore.ReportJob("deposited", item, n, Tamer(j));
        }

        public static void Fish(DvergrJobs j, string fish)
        {
            DvergrStatsStore.ReportJob("fish", fish, 1, Tamer(j));
        }

        public static void Kill(DvergrJobs j)
        {
            DvergrStatsStore.ReportJob("kills", j.Arg, 1, Tamer(j));
        }
    }

    // Runs the jobs after the AI has updated, and only on the peer that owns the
    // Dverger. The component lookup is cached per MonsterAI, misses included.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class JobTickPatch
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, DvergrJobs> Cache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, DvergrJobs>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, object> None =
            new System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, object>();
        private static readonly object Mark = new object();

        internal static DvergrJobs Of(MonsterAI ai)
        {
            if (ai == null)
            {
                return null;
            }
            if (Cache.TryGetValue(ai, out DvergrJobs j))
            {
                return j;
            }
            if (None.TryGetValue(ai, out _))
            {
                return null;
            }
            j = ai.GetComponent<DvergrJobs>();
            if (j != null)
            {
                Cache.Add(ai, j);
            }
            else
            {
                None.Add(ai, Mark);
            }
            return j;
        }

        [HarmonyPostfix]
        public static void Postfix(MonsterAI __instance, float dt, bool __result)
        {
            if (!__result)
            {
                return;
            }
            DvergrJobs jobs = Of(__instance);
            if (jobs == null || jobs.m_nview == null || !jobs.m_nview.IsOwner())
            {
                return;
            }
            JobNet.SettleStale(jobs);
            jobs.Tick(dt);
        }
    }

    // Alt+E on a tamed Dverger opens the job menu; E on a working one calls it
    // back to follow.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    public static class JobInteractPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // A held interaction is left to vanilla.
            if (hold || !(__instance is DvergrTameable) || !ConfigManager.EnableJobs.Value)
            {
                return true;
            }
            // Only the local player's own interaction with a tame Dverger counts.
            if (user != Player.m_localPlayer || !__instance.IsTamed())
            {
                return true;
            }
            var jobs = __instance.GetComponent<DvergrJobs>();
            if (jobs == null)
            {
                return true;
            }
            if (alt)
            {
                JobMenu.Open(jobs);
                __result = true;
                return false;
            }
            // E on a Dverger at work stops the work and has it follow again.
            if (JobRules.IsWork(jobs.Kind))
            {
                JobNet.SendOrder(jobs.m_nview.GetZDO().m_uid, JobKind.Follow, "", user.transform.position, "");
                user.Message(MessageHud.MessageType.Center,
                    DvergrText.L("$dva_msg_stops_follows", __instance.GetHoverName()));
                __result = true;
                return false;
            }
            return true;
        }
    }

    // Lets a dying Dverger's jobs clean up before it goes.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class JobDeathPatch
    {
        [HarmonyPrefix]
        public static void Prefix(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer())
            {
                return;
            }
            DvergrJobs jobs = __instance.GetComponent<DvergrJobs>();
            if (jobs != null)
            {
                jobs.OnDying();
            }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    public static class JobRpcPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            JobNet.EnsureRegistered();
        }
    }

    // Escape closes the job menu without opening the game menu.
    [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
    public static class JobEscPatch
    {
        [HarmonyPrefix]
        public static bool Prefix()
        {
            return !(JobMenu.IsOpen || Time.frameCount == JobMenu.ClosedByEscFrame);
        }
    }

    [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
    public static class JobWheelPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ref float __result)
        {
            if (JobMenu.IsOpen)
            {
                __result = 0f;
            }
        }
    }

    // A worker's hover text also tells its job and state, what it carries and
    // how its tool holds up.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    public static class JobHoverPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Tameable __instance, ref string __result)
        {
            if (!(__instance is DvergrTameable))
            {
                return;
            }
            DvergrJobs jobs = __instance.GetComponent<DvergrJobs>();
            if (jobs != null)
            {
                __result += jobs.HoverLines();
            }
        }
    }
}
