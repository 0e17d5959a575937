/*
 * Shows outfits stored as chest rows on an armor stand, and switches to another row on a timer.
 * Link state lives in the stand's ZDO: LinkedChestCount, LinkedChest_i, the single-id key
 * LinkedChestID, RotationEnabled, InLinkMode, LinkUser and LinkUserID. ToggleLinkingMode and
 * ToggleChestLink write it through SaveLinkedChestsToZDO, and Start, Update and GetLinkedChests
 * rebuild the in-memory list through LoadLinkedChestsFromZDO. Each frame, Update draws beams while
 * linking, refreshes when a chest closes and calls TryRotateSet once per interval. A refresh
 * writes slot keys to the ZDO, calls SetVisualItem by reflection, broadcasts RPC_SetVisualItem and
 * sets the hand and back hashes; m_isSyncing blocks re-entry meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ArmorGallery
{
    /// <summary>
    /// Component added to Armor Stands.
    /// Cycles the stand's displayed outfit through the rows of its linked chests.
    /// </summary>
    public class ArmorGalleryRotator : MonoBehaviour
    {
        /// <summary>
        /// Taken from the same GameObject in Awake; nearly every method returns early when it is
        /// null.
        /// </summary>
        internal ArmorStand m_stand;
        /// <summary>
        /// In-memory chest list whose order fixes both the global set numbering and the beam order.
        /// It is written to the ZDO by SaveLinkedChestsToZDO and refilled by
        /// LoadLinkedChestsFromZDO when found empty.
        /// </summary>
        private readonly List<Container> m_linkedChests = new List<Container>();
        /// <summary>
        /// Beam objects kept index-aligned with m_linkedChests by
        /// UpdateConnectionEffectsContinuous, so beam i always points at chest i.
        /// </summary>
        private readonly List<GameObject> m_connectionInstances = new List<GameObject>();
        /// <summary>
        /// Index into the list built by GetAllPopulatedSets, not a chest row number;
        /// UpdateStandVisualsFromActiveRow resets it to 0 when it runs past the end of that list.
        /// </summary>
        internal int m_activeSetIndex = 0;
        /// <summary>
        /// Seconds since the last rotation. Awake seeds it with a random offset of up to a quarter
        /// interval, so stands spawned together do not all switch on the same frame.
        /// </summary>
        private float m_timer = 0f;
        /// <summary>
        /// True while a visual update or a save into a chest is running; UpdateStandVisuals and
        /// UpdateStandVisualsChaos return immediately while it is set.
        /// </summary>
        private bool m_isSyncing = false;
        /// <summary>
        /// Whether any linked chest was in use on the previous frame; a true-to-false change in
        /// Update triggers one refresh.
        /// </summary>
        private bool m_wasChestInUse = false;
        /// <summary>
        /// Captured from RotationEnabled when linking mode starts; on exit, only a stand that was
        /// not already rotating has its own worn items moved into a chest row.
        /// </summary>
        private bool m_wasAlreadyEnabledBeforeLinking = false;
        /// <summary>
        /// Accumulates frame time so the linking HUD text is re-sent every 0.5 seconds instead of
        /// every frame.
        /// </summary>
        private float m_hudMsgTimer = 0f;

        /// <summary>The Armor Stand currently placed in linking mode (if any).</summary>
        public static ArmorGalleryRotator s_activeLinkingStand = null;

        /// <summary>All active rotator instances in the scene.</summary>
        public static readonly List<ArmorGalleryRotator> s_allRotators = new List<ArmorGalleryRotator>();

        /// <summary>Cached connection beam prefab.</summary>
        private static GameObject s_connectionPrefab;

        // ============================================
        // REFLECTION HELPERS
        // ============================================
        private static readonly MethodInfo s_setVisualItemMethod = typeof(ArmorStand).GetMethod("SetVisualItem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Resolved once per type load; stays null if the member is not found, and every call site
        /// checks for null before invoking it.
        /// </summary>
        private static readonly MethodInfo s_updateVisualsMethod = typeof(VisEquipment).GetMethod("UpdateVisuals", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Each non-null entry is set to -1 before UpdateVisuals is invoked, both when clearing the
        /// stand and when showing a set; entries whose field lookup failed stay null and are
        /// skipped.
        /// </summary>
        private static readonly FieldInfo[] s_currentHashFields = new FieldInfo[] {
            typeof(VisEquipment).GetField("m_currentHelmetItemHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentChestItemHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentLegItemHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentShoulderItemHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentLeftItemHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentRightItemHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentLeftBackItemHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentRightBackItemHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentUtilityItemHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentTrinketItemHash", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentShoulderItemVariant", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentLeftItemVariant", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            typeof(VisEquipment).GetField("m_currentLeftBackItemVariant", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        };
        /// <summary>
        /// Maps chest column to stand slot: 0 helmet, 1 chest, 2 legs, 3 left hand (shield), 4
        /// right hand (weapon), 5 shoulder (cape). The visualSlotItems arrays, the column passed to
        /// IsItemValidForSlot and the columns written by SaveStandItemsToChest all use this same
        /// order.
        /// </summary>
        private static readonly VisSlot[] UI_COLUMN_SLOTS = new VisSlot[] {
            VisSlot.Helmet,
            VisSlot.Chest,
            VisSlot.Legs,
            VisSlot.HandLeft,
            VisSlot.HandRight,
            VisSlot.Shoulder
        };

        /// <summary>Gets the first linked container if any.</summary>
        public Container GetPrimaryChest()
        {
            // GetLinkedChests may reload from the ZDO or prune first, so the first element
            // reflects that work.
            var chests = GetLinkedChests();
            return chests.Count > 0 ? chests[0] : null;
        }

        /// <summary>Gets the primary linked chest.</summary>
        public Container GetLinkedChest()
        {
            // Returns exactly what GetPrimaryChest returns.
            return GetPrimaryChest();
        }

        /// <summary>Gets the list of ALL linked containers.</summary>
        public List<Container> GetLinkedChests()
        {
            // Outside linking mode this only reloads from the ZDO when the list is empty; during
            // this stand's linking mode it drops destroyed or out-of-range chests. The field
            // itself is returned, not a copy.
            ValidateAndPruneLinkedChests();
            return m_linkedChests;
        }

        /// <summary>Checks if a specific chest is linked to this stand.</summary>
        public bool IsChestLinked(Container chest)
        {
            // A null chest never counts as linked.
            if (chest == null) return false;
            // Fast path: the chest is already in the in-memory list.
            if (m_linkedChests.Contains(chest)) return true;

            // Fallback: Check ZDO link for this chest (if rotator not yet initialized or loaded)
            ZNetView chestNview = chest.GetComponent<ZNetView>();
            // Without a valid network id the chest cannot be compared against the stored ids, so
            // it is treated as unlinked.
            if (chestNview == null || !chestNview.IsValid()) return false;
            ZDOID chestUid = chestNview.GetZDO().m_uid;

            // The stand side needs a valid ZDO as well, otherwise there is nothing to read the
            // stored links from.
            ZNetView standNview = m_stand != null ? m_stand.GetComponent<ZNetView>() : null;
            if (standNview == null || !standNview.IsValid()) return false;

            // The -1 default tells "count key never written" apart from an explicit 0: positive
            // means the indexed keys, negative means only the single LinkedChestID key, zero means
            // no links.
            int count = standNview.GetZDO().GetInt("LinkedChestCount", -1);
            if (count > 0)
            {
                // For example a count of 3 checks LinkedChest_0, LinkedChest_1 and LinkedChest_2
                // in turn.
                for (int i = 0; i < count; i++)
                {
                    ZDOID id = standNview.GetZDO().GetZDOID("LinkedChest_" + i);
                    if (id == chestUid)
                    {
                        // A match is cached into the list so later calls take the fast path; no
                        // distance check is done here, unlike LoadLinkedChestsFromZDO.
                        if (!m_linkedChests.Contains(chest))
                        {
                            m_linkedChests.Add(chest);
                        }
                        return true;
                    }
                }
            }
            else if (count < 0)
            {
                // Single-id layout used when no count key exists.
                ZDOID singleId = standNview.GetZDO().GetZDOID("LinkedChestID");
                if (singleId == chestUid)
                {
                    if (!m_linkedChests.Contains(chest))
                    {
                        m_linkedChests.Add(chest);
                    }
                    return true;
                }
            }

            // Reached for a count of 0 or when no stored id matches.
            return false;
        }

        /// <summary>Optimized hashes for items stored directly on the stand.</summary>
        private static int[] s_itemKeyHashes;
        /// <summary>
        /// Both caches stay null when the reflected field is missing, and the getters retry the
        /// lookup on every later call.
        /// </summary>
        private static int[] s_variantKeyHashes;

        /// <summary>Retrieves direct item prefab key hashes on ArmorStand.</summary>
        private static int[] GetItemKeyHashes()
        {
            // Filled on first successful call and reused afterwards.
            if (s_itemKeyHashes == null)
            {
                // Static field, so GetValue is called with a null target.
                var field = typeof(ArmorStand).GetField("s_itemKeyHashes", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
                if (field != null)
                {
                    s_itemKeyHashes = (int[])field.GetValue(null);
                }
            }
            return s_itemKeyHashes;
        }

        /// <summary>Retrieves direct item variant key hashes on ArmorStand.</summary>
        private static int[] GetVariantKeyHashes()
        {
            if (s_variantKeyHashes == null)
            {
                // Same lazy reflection lookup as GetItemKeyHashes, for the variant keys.
                var field = typeof(ArmorStand).GetField("s_variantKeyHashes", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public);
                if (field != null)
                {
                    s_variantKeyHashes = (int[])field.GetValue(null);
                }
            }
            return s_variantKeyHashes;
        }

        /// <summary>Gets the current pose index of the underlying ArmorStand.</summary>
        public int GetCurrentPose()
        {
            // A missing stand or network view reads as pose 0.
            if (m_stand == null) return 0;
            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return 0;
            // The pose is read from the stand's ZDO, so every client sees the same value.
            return nview.GetZDO().GetInt(ZDOVars.s_pose, 0);
        }

        /// <summary>Gets the maximum pose count allowed.</summary>
        public int GetMaxPoses()
        {
            // Falls back to 8 when the stand reports no pose count.
            return (m_stand != null && m_stand.m_poseCount > 0) ? m_stand.m_poseCount : 8;
        }

        /// <summary>Cycles the stand through its available armor stand poses.</summary>
        public void CyclePose()
        {
            if (m_stand == null) return;
            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            int maxPoses = GetMaxPoses();
            int current = nview.GetZDO().GetInt(ZDOVars.s_pose, 0);
            // Wraps around: with 8 poses, index 7 goes to 0.
            int next = (current + 1) % maxPoses;
            // Sent as an RPC to everybody instead of writing the ZDO directly, so the stand's own
            // handler applies it on each client.
            nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_SetPose", next);
            if (Player.m_localPlayer != null)
            {
                // Shown one-based, so index 0 appears as "Pose 1/8".
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("Armor Stand: Pose {0}/{1}", next + 1, maxPoses), 0, null);
            }
        }

        /// <summary>Sets the underlying ArmorStand directly to a specific pose index.</summary>
        public void SetPose(int poseIndex)
        {
            if (m_stand == null) return;
            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            int maxPoses = GetMaxPoses();
            // Out-of-range requests are clamped, e.g. 20 with 8 poses becomes 7 and -3 becomes 0.
            int clamped = Mathf.Clamp(poseIndex, 0, maxPoses - 1);
            nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_SetPose", clamped);
        }

        /// <summary>Selects a random valid pose index, skipping pose index 14.</summary>
        public void SetRandomPose()
        {
            int maxPoses = GetMaxPoses();
            // With one pose or fewer there is nothing to choose between.
            if (maxPoses <= 1) return;

            List<int> validPoses = new List<int>();
            // With 16 poses the candidates are 0 to 13 and 15; with 14 or fewer poses nothing is
            // skipped.
            for (int i = 0; i < maxPoses; i++)
            {
                // Skip pose index 14 from random rolls
                if (i == 14) continue;
                validPoses.Add(i);
            }

            if (validPoses.Count == 0) return;
            // The integer overload of Random.Range excludes its upper bound, so every candidate
            // index can be drawn and none past the end.
            int newPose = validPoses[UnityEngine.Random.Range(0, validPoses.Count)];
            SetPose(newPose);
        }

        /// <summary>Awakes the rotator.</summary>
        private void Awake()
        {
            m_stand = GetComponent<ArmorStand>();
            // With a 20 s interval the timer starts between 0 and 5 s, so the first rotation comes
            // 15 to 20 s after spawn.
            m_timer = UnityEngine.Random.Range(0f, ArmorGalleryPlugin.configRotationInterval.Value * 0.25f);
            // Registration lets GetRotatorLinkingChest find this stand by searching the static
            // list.
            if (!s_allRotators.Contains(this))
            {
                s_allRotators.Add(this);
            }
        }

        /// <summary>Starts ZDO ownership and initial item sync / layout.</summary>
        private void Start()
        {
            if (m_stand == null) return;
            var nview = m_stand.GetComponent<ZNetView>();
            // Only stands already flagged as rotating are set up here; others stay idle until
            // linking mode enables them.
            if (nview != null && nview.IsValid() && nview.GetZDO().GetBool("RotationEnabled", false))
            {
                // Ownership is needed because the calls below write to the stand's ZDO.
                if (!nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }

                // The item keys of a rotating stand hold only a copy of the outfit drawn from a chest
                // row, so they are cleared, not saved into the chest again as new items
                LoadLinkedChestsFromZDO();
                ClearStandItemsAndVisuals();

                // Perform initial stand visual update
                if (m_linkedChests.Count > 0)
                {
                    // Skipped when no chest could be found yet; Update retries the load each frame
                    // while the list stays empty.
                    UpdateStandVisualsFromActiveRow();
                }
            }
        }

        /// <summary>Monitors input and updates visual state continuously.</summary>
        private void Update()
        {
            // The global switch stops everything on this stand, including beams and rotation.
            if (!ArmorGalleryPlugin.configEnabled.Value) return;
            if (m_stand == null) return;

            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            // Check if rendering linking rings
            bool isActiveLinking = (s_activeLinkingStand == this);
            // InLinkMode lives in the ZDO, so other clients also draw beams for a stand that
            // someone else is currently linking.
            bool inLinkModeZDO = nview.GetZDO().GetBool("InLinkMode", false);

            if (isActiveLinking || inLinkModeZDO)
            {
                // Rebuilt every frame so beams follow chests as they are linked, unlinked or
                // pruned.
                UpdateConnectionEffectsContinuous();

                // HUD messages for active linking
                if (isActiveLinking && Player.m_localPlayer != null)
                {
                    m_hudMsgTimer += Time.deltaTime;
                    // For example after 0.5 s the message is re-sent and the timer restarts from
                    // zero.
                    if (m_hudMsgTimer >= 0.5f)
                    {
                        m_hudMsgTimer = 0f;
                        string keyName = ArmorGalleryPlugin.GetUseKeyName();
                        string modKeyName = ArmorGalleryPlugin.configModifierKey.Value.ToString();
                        int count = m_linkedChests.Count;
                        // Pluralizes the count: 1 gives "1 chest linked", 2 gives "2 chests
                        // linked".
                        string chestInfo = string.Format("{0} chest{1} linked", count, count == 1 ? "" : "s");
                        string msg = string.Format("<color=#FFD700><b>[ARMOR GALLERY: LINKING MODE]</b></color>\n<color=#FFFFFF>{0}\n• Aim at chest + [{1}] to toggle link\n• Aim at stand + [{2} + {1}] to exit</color>",
                            chestInfo, keyName, modKeyName);
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg, 0, null);
                    }
                }
            }
            else
            {
                // Outside linking mode any leftover beams are destroyed on the next frame,
                // including ones started by ShowConnectionEffects.
                if (m_connectionInstances.Count > 0)
                {
                    StopConnectionEffects();
                }
            }

            // Only update visuals if rotation is enabled
            if (!nview.GetZDO().GetBool("RotationEnabled", false)) return;

            // Check if any other player is closer to the stand
            if (s_activeLinkingStand != this)
            {
                // Looks for the closest player within 64 m; if that is another player, this client
                // skips both ownership claims and rotation for the frame.
                Player nearbyPlayer = Player.GetClosestPlayer(m_stand.transform.position, 64f);
                if (nearbyPlayer != null && nearbyPlayer != Player.m_localPlayer)
                {
                    // Another player is closest; leave the visual updates to them.
                    return;
                }
            }

            // Rotation writes to the ZDO below, so this client takes ownership first.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            // Lazy-load if list is empty
            if (m_linkedChests.Count == 0)
            {
                // Chests not yet present in ZNetScene are skipped by the load, so an empty list is
                // retried here every frame until they appear.
                LoadLinkedChestsFromZDO();
                if (m_linkedChests.Count > 0)
                {
                    UpdateStandVisualsFromActiveRow();
                }
            }

            // Nothing to display or rotate without at least one chest.
            if (m_linkedChests.Count == 0) return;

            // Detect if ANY linked chest was just closed
            bool anyChestInUse = false;
            // Scans every linked chest; one open chest is enough.
            for (int i = 0; i < m_linkedChests.Count; i++)
            {
                if (m_linkedChests[i] != null && m_linkedChests[i].IsInUse())
                {
                    anyChestInUse = true;
                    break;
                }
            }

            // For example after a player edits a row and closes the chest, the stand shows the new
            // contents without waiting for the timer.
            if (m_wasChestInUse && !anyChestInUse)
            {
                // A chest was just closed! Refresh the stand visuals to reflect any changes
                UpdateStandVisualsFromActiveRow();
            }
            // Stored each frame so the next frame can detect the closing edge.
            m_wasChestInUse = anyChestInUse;

            // Timer advance
            m_timer += Time.deltaTime;
            // The timer resets even when TryRotateSet bails out because a chest is open, so the
            // next attempt waits a full interval.
            if (m_timer >= ArmorGalleryPlugin.configRotationInterval.Value)
            {
                m_timer = 0f;
                TryRotateSet();
            }
        }

        /// <summary>Saves linked chest list to ZDO.</summary>
        public void SaveLinkedChestsToZDO()
        {
            if (m_stand == null) return;
            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            // Ownership is claimed before any key is written.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            // The count is written first; keys with an index at or above it, left from a longer
            // list, are never read because readers only loop up to the count.
            nview.GetZDO().Set("LinkedChestCount", m_linkedChests.Count);
            for (int i = 0; i < m_linkedChests.Count; i++)
            {
                var cNview = (m_linkedChests[i] != null) ? m_linkedChests[i].GetComponent<ZNetView>() : null;
                if (cNview != null && cNview.IsValid())
                {
                    // Stored as the chest's ZDO id, which FindInstance resolves back to an object
                    // on load.
                    nview.GetZDO().Set("LinkedChest_" + i, cNview.GetZDO().m_uid);
                }
            }
            // Keep first chest ID for backward compatibility
            if (m_linkedChests.Count > 0 && m_linkedChests[0] != null)
            {
                var c0Nview = m_linkedChests[0].GetComponent<ZNetView>();
                if (c0Nview != null && c0Nview.IsValid())
                {
                    // LinkedChestID always mirrors chest 0, so readers that find no count key
                    // still see one link.
                    nview.GetZDO().Set("LinkedChestID", c0Nview.GetZDO().m_uid);
                }
            }
            else
            {
                // Cleared when the list is empty or its first entry is gone.
                nview.GetZDO().Set("LinkedChestID", ZDOID.None);
            }
            
            // The rotation flag follows the link count: linking the first chest turns rotation on,
            // removing the last turns it off.
            nview.GetZDO().Set("RotationEnabled", m_linkedChests.Count > 0);
        }

        /// <summary>Loads linked chest list from ZDO.</summary>
        public void LoadLinkedChestsFromZDO()
        {
            if (m_stand == null) return;
            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            // Same -1 convention as IsChestLinked for telling the indexed layout from the
            // single-key one.
            int count = nview.GetZDO().GetInt("LinkedChestCount", -1);
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    ZDOID chestId = nview.GetZDO().GetZDOID("LinkedChest_" + i);
                    // Unset indices read as ZDOID.None and are skipped.
                    if (!chestId.IsNone())
                    {
                        // FindInstance gives null for chests not loaded in this client's scene, so
                        // those stay out of the list until a later load.
                        GameObject chestObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(chestId) : null;
                        if (chestObj != null)
                        {
                            var container = chestObj.GetComponent<Container>();
                            // The Contains check lets repeated loads add only the chests still
                            // missing.
                            if (container != null && !m_linkedChests.Contains(container))
                            {
                                float dist = Vector3.Distance(transform.position, container.transform.position);
                                // Chests beyond configMaxLinkDistance are left out of the list,
                                // though their ids remain in the ZDO.
                                if (dist <= ArmorGalleryPlugin.configMaxLinkDistance.Value)
                                {
                                    m_linkedChests.Add(container);
                                }
                            }
                        }
                    }
                }
            }
            else if (count < 0)
            {
                // Single-key path; chests found here are added without the distance check.
                ZDOID chestId = nview.GetZDO().GetZDOID("LinkedChestID");
                if (!chestId.IsNone())
                {
                    GameObject chestObj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(chestId) : null;
                    if (chestObj != null)
                    {
                        var container = chestObj.GetComponent<Container>();
                        if (container != null && !m_linkedChests.Contains(container))
                        {
                            m_linkedChests.Add(container);
                        }
                    }
                }
            }
        }

        /// <summary>Cleans up deleted or distant linked chests from the active list (only during active linking).</summary>
        private void ValidateAndPruneLinkedChests()
        {
            // Outside this stand's linking mode nothing is removed; the list is only reloaded when
            // empty.
            if (s_activeLinkingStand != this)
            {
                if (m_linkedChests.Count == 0)
                {
                    LoadLinkedChestsFromZDO();
                }
            }

            if (s_activeLinkingStand == this)
            {
                bool changed = false;
                // Iterates backwards so RemoveAt does not shift entries that are still to be
                // checked.
                for (int i = m_linkedChests.Count - 1; i >= 0; i--)
                {
                    Container c = m_linkedChests[i];
                    // Unity's overloaded null test is also true for destroyed chests, so removed
                    // chests are dropped here.
                    if (c == null)
                    {
                        m_linkedChests.RemoveAt(i);
                        changed = true;
                        continue;
                    }

                    float dist = Vector3.Distance(transform.position, c.transform.position);
                    // For example with a 10 m limit a chest now 12.5 m away is unlinked and
                    // logged.
                    if (dist > ArmorGalleryPlugin.configMaxLinkDistance.Value)
                    {
                        Debug.Log(string.Format("[ArmorGallery] Chest at {0} exceeded max distance ({1:F1}m > {2}m), unlinking.", c.transform.position, dist, ArmorGalleryPlugin.configMaxLinkDistance.Value));
                        m_linkedChests.RemoveAt(i);
                        changed = true;
                    }
                }

                // Saved only when something was removed, which also recomputes RotationEnabled
                // from the new count.
                if (changed)
                {
                    SaveLinkedChestsToZDO();
                }
            }
        }

        /// <summary>Toggles linking mode for multi-chest linkage.</summary>
        public void ToggleLinkingMode()
        {
            // Read once for the start message shown below.
            string keyName = ArmorGalleryPlugin.GetUseKeyName();

            // A second call on the stand that is currently linking ends linking mode.
            if (s_activeLinkingStand == this)
            {
                // Cleared before ValidateAndPruneLinkedChests, so that call takes its non-linking
                // branch and only reloads when the list is empty; no distance pruning happens on
                // exit.
                s_activeLinkingStand = null;

                ValidateAndPruneLinkedChests();

                var nviewExit = m_stand.GetComponent<ZNetView>();
                if (nviewExit != null && nviewExit.IsValid())
                {
                    if (!nviewExit.IsOwner())
                    {
                        nviewExit.ClaimOwnership();
                    }
                    // Releases the edit lock so other players can start linking this stand.
                    nviewExit.GetZDO().Set("InLinkMode", false);
                    nviewExit.GetZDO().Set("LinkUser", "");
                    nviewExit.GetZDO().Set("LinkUserID", 0L);

                    // At least one chest linked: the stand becomes a rotating gallery.
                    if (m_linkedChests.Count > 0)
                    {
                        // Restore/Activate stand state after configuration
                        if (!m_wasAlreadyEnabledBeforeLinking)
                        {
                            // A stand that was not rotating before keeps its worn outfit by moving
                            // it into the first empty row; this runs before the refresh below,
                            // which would otherwise overwrite the slot keys.
                            SaveStandItemsToChest();
                        }
                        
                        // Allow visual updates and ZDO rotation control
                        nviewExit.GetZDO().Set("RotationEnabled", true);
                        // Persists the list and count; RotationEnabled is set again from the
                        // count, matching the explicit true above.
                        SaveLinkedChestsToZDO();

                        // Trigger immediate refresh on first chest row
                        m_timer = 0f;
                        // The timer restarts, so the first scheduled rotation comes a full
                        // interval after this refresh.
                        UpdateStandVisualsFromActiveRow();

                        // Beams go away now instead of waiting for Update, which would also remove
                        // them since InLinkMode is now false.
                        StopConnectionEffects();

                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                                string.Format("Armor Gallery: Linking Mode Finished ({0} chest{1} linked)", m_linkedChests.Count, m_linkedChests.Count == 1 ? "" : "s"), 0, null);
                        }
                    }
                    else
                    {
                        // No chests linked, reset stand items and disable rotation
                        ClearStandItemsAndVisuals();
                        // ClearLink resets every link key and restarts the stand's own repeating
                        // UpdateVisual.
                        ClearLink();

                        StopConnectionEffects();

                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Armor Gallery: Linking Mode Finished (Unlinked)", 0, null);
                        }
                    }
                }
            }
            else
            {
                var nviewCheck = m_stand.GetComponent<ZNetView>();
                if (nviewCheck != null && nviewCheck.IsValid())
                {
                    // The stand counts as locked only when InLinkMode is set with a nonzero user
                    // id that differs from the local player's.
                    bool isAlreadyInLinkMode = nviewCheck.GetZDO().GetBool("InLinkMode", false);
                    long linkUserID = nviewCheck.GetZDO().GetLong("LinkUserID", 0L);
                    // Without a local player the id is 0, so any recorded nonzero lock blocks
                    // entry; a lock held by this same player can be re-entered.
                    long localPlayerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

                    if (isAlreadyInLinkMode && linkUserID != 0L && linkUserID != localPlayerID)
                    {
                        string otherName = nviewCheck.GetZDO().GetString("LinkUser", "another player");
                        // An empty stored name falls back to the generic wording.
                        if (string.IsNullOrEmpty(otherName)) otherName = "another player";

                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                                string.Format("Armor Gallery: Stand is currently being edited by {0}!", otherName), 0, null);
                        }
                        return;
                    }

                    if (!nviewCheck.IsOwner())
                    {
                        nviewCheck.ClaimOwnership();
                    }

                    // Captured before InLinkMode is set so the exit path knows whether this stand
                    // was already rotating.
                    m_wasAlreadyEnabledBeforeLinking = nviewCheck.GetZDO().GetBool("RotationEnabled", false);

                    nviewCheck.GetZDO().Set("InLinkMode", true);
                    string localPlayerName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "A Viking";
                    nviewCheck.GetZDO().Set("LinkUser", localPlayerName);
                    // The name is for the message shown to others, the id for the lock comparison
                    // above.
                    nviewCheck.GetZDO().Set("LinkUserID", localPlayerID);
                }

                // Set even when the stand's network view was invalid, so this client still enters
                // linking mode locally.
                s_activeLinkingStand = this;

                // Load any registered chests to display connections
                LoadLinkedChestsFromZDO();
                // Draws beams immediately instead of waiting for the next Update.
                UpdateConnectionEffectsContinuous();

                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                        string.Format("Armor Gallery: Linking Mode Started ({0} chest{1} linked).\nLook at a chest and press [{2}] to toggle link.", m_linkedChests.Count, m_linkedChests.Count == 1 ? "" : "s", keyName), 0, null);
                }
            }
        }

        /// <summary>
        /// Finds ANY ArmorGalleryRotator in physics range of a chest (regardless of whether linking mode is active).
        /// This prevents a chest from being linked to two different Armor Stands simultaneously.
        /// </summary>
        public static ArmorGalleryRotator GetRotatorLinkingChest(Container chest)
        {
            // A null chest is never linked anywhere.
            if (chest == null) return null;

            // 1. First check cached rotators (fast path)
            foreach (var rot in s_allRotators)
            {
                if (rot == null || rot.m_stand == null) continue;
                // IsChestLinked also reads each stand's ZDO, so stands whose in-memory list has
                // not loaded yet still match.
                if (rot.IsChestLinked(chest))
                {
                    return rot;
                }
            }

            // 2. Search physical proximity
            float searchRadius = ArmorGalleryPlugin.configMaxLinkDistance.Value + 2f;
            // Searches colliders within the max link distance plus 2 m of the chest and walks up
            // each hit to an ArmorStand parent.
            Collider[] colliders = Physics.OverlapSphere(chest.transform.position, searchRadius);
            foreach (var col in colliders)
            {
                var stand = col.GetComponentInParent<ArmorStand>();
                if (stand != null)
                {
                    var rot = stand.GetComponent<ArmorGalleryRotator>();
                    // The first rotator that reports a link wins; the order follows the physics
                    // query's result.
                    if (rot != null && rot.IsChestLinked(chest))
                    {
                        return rot;
                    }
                }
            }
            return null;
        }

        /// <summary>Toggles linkage state of a chest to this stand.</summary>
        public bool ToggleChestLink(Container chest)
        {
            if (chest == null) return false;

            // Measured between the two transforms' origins.
            float dist = Vector3.Distance(transform.position, chest.transform.position);
            if (dist > ArmorGalleryPlugin.configMaxLinkDistance.Value)
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                        string.Format("Armor Gallery: Chest is too far away ({0:F1}m > {1}m max)!", dist, ArmorGalleryPlugin.configMaxLinkDistance.Value), 0, null);
                }
                return false;
            }

            // Check column constraint
            if (chest.GetInventory() != null && chest.GetInventory().GetWidth() < 5)
            {
                // Five columns are required because helmet, chest, legs, shield and weapon are
                // read from columns 0 to 4; a chest with no inventory passes this check.
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Armor Gallery: Chest must have at least 5 columns!", 0, null);
                }
                return false;
            }

            // Check for private chests
            if (chest.name.ToLower().Contains("private") || chest.name.ToLower().Contains("personal"))
            {
                // The check is on the GameObject name, lowercased, for either substring.
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Armor Gallery: Private/personal chests cannot be linked!", 0, null);
                }
                return false;
            }

            // IsChestLinked may add a chest found only in the ZDO to the list first, so Remove
            // below also handles that case.
            if (IsChestLinked(chest))
            {
                m_linkedChests.Remove(chest);
                // Saving recomputes RotationEnabled, which turns false when this was the last
                // chest.
                SaveLinkedChestsToZDO();

                if (m_linkedChests.Count == 0)
                {
                    // No chest left, so the stand's slots are emptied.
                    ClearStandItemsAndVisuals();
                }
                else
                {
                    // Set numbering shifts after a removal, so the stand is redrawn from the
                    // remaining sets.
                    UpdateStandVisualsFromActiveRow();
                }

                // Shows beams for six seconds; in linking mode Update redraws them each frame
                // anyway.
                ShowConnectionEffects(6f);

                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                        string.Format("Armor Gallery: Chest Unlinked ({0} chest{1} remaining)", m_linkedChests.Count, m_linkedChests.Count == 1 ? "" : "s"), 0, null);
                }
                return true;
            }
            else
            {
                // CRITICAL CHECK: Check if this chest is already linked to ANOTHER Armor Stand!
                ArmorGalleryRotator otherStand = GetRotatorLinkingChest(chest);
                // The lookup can return this same stand, which is not a conflict.
                if (otherStand != null && otherStand != this)
                {
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                            "Armor Gallery: Chest is already linked to another Armor Stand!", 0, null);
                    }
                    return false;
                }

                int count = m_linkedChests.Count;
                int max = ArmorGalleryPlugin.configMaxLinkedChests.Value;
                // For example with a limit of 3 and three chests linked, a fourth is refused;
                // unlinking is never limited.
                if (count >= max)
                {
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                            string.Format("Armor Gallery: Maximum linked chests reached ({0}/{1})!", count, max), 0, null);
                    }
                    return false;
                }

                // The new chest goes to the end, so its rows get the highest global set numbers.
                m_linkedChests.Add(chest);
                // The stand is not redrawn here; the refresh happens when linking mode ends.
                SaveLinkedChestsToZDO();
                ShowConnectionEffects(6f);

                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                        string.Format("Armor Gallery: Chest Linked ({0}/{1} chests linked)", m_linkedChests.Count, max), 0, null);
                }
                return true;
            }
        }

        /// <summary>Called when a linked chest is destroyed.</summary>
        public void OnChestDestroyed(Container chest)
        {
            // Chests absent from the in-memory list are ignored, even if their ids are stored in
            // the ZDO.
            if (chest != null && m_linkedChests.Contains(chest))
            {
                m_linkedChests.Remove(chest);
                SaveLinkedChestsToZDO();
                
                if (m_linkedChests.Count == 0)
                {
                    ClearStandItemsAndVisuals();
                    // With the last chest gone all link keys are reset and rotation is disabled.
                    ClearLink();
                }
                else
                {
                    UpdateStandVisualsFromActiveRow();
                }
            }
        }

        /// <summary>Gathers all active sets across all linked chests.</summary>
        public List<SetRef> GetAllPopulatedSets()
        {
            var sets = new List<SetRef>();
            var chests = GetLinkedChests();
            // Counts every row of every chest, empty or not, so numbers stay tied to row position:
            // two 4-row chests give 1–4 and 5–8, and a lone item in the second chest's row 0 is
            // set 5.
            int globalSetNum = 1;

            for (int c = 0; c < chests.Count; c++)
            {
                Container chest = chests[c];
                if (chest == null) continue;
                Inventory inv = chest.GetInventory();
                if (inv == null) continue;

                int rows = inv.GetHeight();
                int columns = inv.GetWidth();
                // Only the first six columns decide whether a row is a set; items further right do
                // not make a row populated.
                int checkColumns = Math.Min(columns, 6);

                for (int r = 0; r < rows; r++)
                {
                    bool empty = true;
                    for (int col = 0; col < checkColumns; col++)
                    {
                        if (inv.GetItemAt(col, r) != null)
                        {
                            empty = false;
                            break;
                        }
                    }
                    if (!empty)
                    {
                        // ChestIndex is the chest's position in the linked list at the time of
                        // this call.
                        sets.Add(new SetRef { Chest = chest, ChestIndex = c, ChestRow = r, GlobalSetNumber = globalSetNum });
                    }
                    // Incremented for empty rows too, keeping the numbering positional.
                    globalSetNum++;
                }
            }
            return sets;
        }

        /// <summary>Gathers only populated rows (sets) from a specific chest inventory.</summary>
        public List<int> GetPopulatedRows(Inventory chestInventory)
        {
            var populated = new List<int>();
            if (chestInventory == null) return populated;

            int rows = chestInventory.GetHeight();
            int columns = chestInventory.GetWidth();
            // Same six-column rule as GetAllPopulatedSets, but returns raw row indices for one
            // chest.
            int checkColumns = Math.Min(columns, 6);

            for (int r = 0; r < rows; r++)
            {
                bool empty = true;
                for (int col = 0; col < checkColumns; col++)
                {
                    if (chestInventory.GetItemAt(col, r) != null)
                    {
                        empty = false;
                        break;
                    }
                }
                if (!empty)
                {
                    populated.Add(r);
                }
            }
            return populated;
        }

        /// <summary>Cycles the stand to the next active set in the cycle across all linked chests.</summary>
        private void TryRotateSet()
        {
            var chests = GetLinkedChests();
            if (chests.Count == 0) return;

            // Check if ANY chest is in use
            for (int i = 0; i < chests.Count; i++)
            {
                // Any open chest postpones the whole rotation, including pose and stance changes.
                if (chests[i] != null && chests[i].IsInUse()) return;
            }

            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            var allSets = GetAllPopulatedSets();
            // With no populated rows the stand keeps whatever it currently shows.
            if (allSets.Count == 0) return;

            // Handle pose randomization on rotation if enabled
            if (ArmorGalleryPlugin.configRandomizePoseOnCycle.Value)
            {
                // Pose and stance are changed before the items, so ApplyWeaponStance during the
                // update reads the new WeaponsEquipped value.
                SetRandomPose();
            }

            // Handle stance randomization on rotation if enabled
            if (ArmorGalleryPlugin.configRandomizeStanceOnCycle.Value)
            {
                SetRandomWeaponsEquipped();
            }

            // Handle rotation modes: Chaos, Random Row or Cycle All
            var mode = ArmorGalleryPlugin.configRotationMode.Value;
            if (mode == RotationMode.Chaos)
            {
                // Chaos ignores m_activeSetIndex and builds an outfit from random columns.
                UpdateStandVisualsChaos();
            }
            else if (mode == RotationMode.RandomRow)
            {
                // May pick the set already shown.
                m_activeSetIndex = UnityEngine.Random.Range(0, allSets.Count);
                var target = allSets[m_activeSetIndex];
                UpdateStandVisuals(target.Chest, target.ChestRow, target.GlobalSetNumber);
            }
            else
            {
                // Sequential mode: with 5 sets, index 4 wraps to 0; the modulo also brings the
                // index back into range after sets disappear.
                m_activeSetIndex = (m_activeSetIndex + 1) % allSets.Count;
                var target = allSets[m_activeSetIndex];
                UpdateStandVisuals(target.Chest, target.ChestRow, target.GlobalSetNumber);
            }
        }

        /// <summary>Finds the first free row across ANY linked chests, searching in connection order.</summary>
        public bool FindFirstEmptyChestRow(out Container targetChest, out int targetRow)
        {
            targetChest = null;
            // Defaults returned when no empty row is found.
            targetRow = -1;

            var chests = GetLinkedChests();
            for (int c = 0; c < chests.Count; c++)
            {
                Container chest = chests[c];
                if (chest == null) continue;
                Inventory inv = chest.GetInventory();
                if (inv == null) continue;

                int rows = inv.GetHeight();
                int columns = inv.GetWidth();

                for (int r = 0; r < rows; r++)
                {
                    bool empty = true;
                    // Unlike GetAllPopulatedSets every column is checked, so a row holding one
                    // item in column 7 counts as occupied.
                    for (int col = 0; col < columns; col++)
                    {
                        if (inv.GetItemAt(col, r) != null)
                        {
                            empty = false;
                            break;
                        }
                    }
                    if (empty)
                    {
                        // First empty row in linked-chest order, top to bottom within each chest.
                        targetChest = chest;
                        targetRow = r;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Clears item visuals on the Armor Stand entirely.</summary>
        public void ClearStandItemsAndVisuals()
        {
            if (m_stand == null) return;
            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            // Either table may be null; each use below checks for null and length.
            int[] itemKeyHashes = GetItemKeyHashes();
            int[] variantKeyHashes = GetVariantKeyHashes();

            // For each stand slot: empty the item and variant keys, the s_item key, the local slot
            // fields and the local visual, then broadcast the empty item.
            for (int i = 0; i < m_stand.m_slots.Count; i++)
            {
                // A stand with more slots than key entries still gets the remaining clears for the
                // extra slots.
                if (itemKeyHashes != null && i < itemKeyHashes.Length)
                {
                    nview.GetZDO().Set(itemKeyHashes[i], "");
                }
                if (variantKeyHashes != null && i < variantKeyHashes.Length)
                {
                    nview.GetZDO().Set(variantKeyHashes[i], 0);
                }
                // Also clears the key formed by adding the slot index to ZDOVars.s_item.
                nview.GetZDO().Set(ZDOVars.s_item + i, "");

                if (i < m_stand.m_slots.Count && m_stand.m_slots[i] != null)
                {
                    m_stand.m_slots[i].m_visualName = null;
                    m_stand.m_slots[i].m_visualVariant = -1;
                }

                if (s_setVisualItemMethod != null)
                {
                    // The local reflected call applies the change at once; the RPC carries it to
                    // other clients.
                    s_setVisualItemMethod.Invoke(m_stand, new object[] { i, "", 0 });
                }
                nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_SetVisualItem", new object[] { i, "", 0 });
            }

            // The equipment hash keys are zeroed as well, including the hand and back entries
            // ApplyWeaponStance writes.
            nview.GetZDO().Set(ZDOVars.s_helmetItem, 0);
            nview.GetZDO().Set(ZDOVars.s_chestItem, 0);
            nview.GetZDO().Set(ZDOVars.s_legItem, 0);
            nview.GetZDO().Set(ZDOVars.s_shoulderItem, 0);
            nview.GetZDO().Set(ZDOVars.s_shoulderItemVariant, 0);
            nview.GetZDO().Set(ZDOVars.s_rightItem, 0);
            nview.GetZDO().Set(ZDOVars.s_rightBackItem, 0);
            nview.GetZDO().Set(ZDOVars.s_leftItem, 0);
            nview.GetZDO().Set(ZDOVars.s_leftBackItem, 0);
            nview.GetZDO().Set(ZDOVars.s_utilityItem, 0);

            if (m_stand.m_visEquipment != null)
            {
                foreach (var field in s_currentHashFields)
                {
                    // Written as -1 before UpdateVisuals, the same step used when showing a set.
                    if (field != null) field.SetValue(m_stand.m_visEquipment, -1);
                }
                if (s_updateVisualsMethod != null) s_updateVisualsMethod.Invoke(m_stand.m_visEquipment, null);
            }
        }

        /// <summary>Unlinks the stand from any physical chest.</summary>
        public void ClearLink()
        {
            StopConnectionEffects();
            // Only the in-memory list is cleared here; the ZDO keys are reset just below.
            m_linkedChests.Clear();

            var nview = m_stand.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                nview.GetZDO().Set("RotationEnabled", false);
                nview.GetZDO().Set("LinkedChestID", ZDOID.None);
                // The count is set to 0 rather than removed, so loaders see "no links" instead of
                // falling back to LinkedChestID.
                nview.GetZDO().Set("LinkedChestCount", 0);
                nview.GetZDO().Set("InLinkMode", false);
                nview.GetZDO().Set("LinkUser", "");
                nview.GetZDO().Set("LinkUserID", 0L);
            }

            // Starts the stand's repeating UpdateVisual call with a 1 s delay and a 4 s period.
            if (m_stand != null) m_stand.InvokeRepeating("UpdateVisual", 1.0f, 4f);
        }

        /// <summary>Gets the connection beam prefab from a crafting station extension.</summary>
        public static GameObject GetConnectionPrefab()
        {
            // Cached after the first success; while nothing is found, every call searches again.
            if (s_connectionPrefab != null) return s_connectionPrefab;
            if (ZNetScene.instance != null)
            {
                // Tried in order; the first extension carrying a connection prefab is used for all
                // stands.
                string[] searchPrefabs = new string[] {
                    "piece_workbench_ext1", "piece_workbench_ext2", "piece_workbench_ext3", "piece_workbench_ext4",
                    "piece_forge_ext1", "piece_forge_ext2", "piece_forge_ext3"
                };
                foreach (var name in searchPrefabs)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab != null)
                    {
                        var ext = prefab.GetComponent<StationExtension>();
                        if (ext != null && ext.m_connectionPrefab != null)
                        {
                            s_connectionPrefab = ext.m_connectionPrefab;
                            return s_connectionPrefab;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>Synchronizes persistent connection beams for ALL linked chests.</summary>
        public void UpdateConnectionEffectsContinuous()
        {
            if (m_stand == null) return;
            var chests = GetLinkedChests();
            
            // No chests means no beams.
            if (chests.Count == 0)
            {
                StopConnectionEffects();
                return;
            }

            var prefab = GetConnectionPrefab();
            // Without a prefab no beams are drawn, while existing ones are left as they are.
            if (prefab == null) return;

            // The stand end of each beam sits 0.9 m above the stand's origin and the chest end 0.4
            // m above the chest's.
            Vector3 standConnectPoint = m_stand.transform.position + Vector3.up * 0.9f;

            // Grows the pool until there is one beam per chest.
            while (m_connectionInstances.Count < chests.Count)
            {
                var inst = UnityEngine.Object.Instantiate(prefab, standConnectPoint, Quaternion.identity);
                m_connectionInstances.Add(inst);
            }

            // Shrinks the pool from the end so the remaining beams keep their chest pairing.
            while (m_connectionInstances.Count > chests.Count)
            {
                int lastIdx = m_connectionInstances.Count - 1;
                if (m_connectionInstances[lastIdx] != null)
                {
                    UnityEngine.Object.Destroy(m_connectionInstances[lastIdx]);
                }
                m_connectionInstances.RemoveAt(lastIdx);
            }

            for (int i = 0; i < chests.Count; i++)
            {
                Container chest = chests[i];
                GameObject beam = m_connectionInstances[i];
                // Null entries are skipped without repositioning.
                if (chest != null && beam != null)
                {
                    Vector3 chestConnectPoint = chest.transform.position + Vector3.up * 0.4f;
                    Vector3 dir = standConnectPoint - chestConnectPoint;
                    beam.transform.position = chestConnectPoint;
                    beam.transform.rotation = Quaternion.LookRotation(dir.normalized);
                    // The beam sits at the chest, faces the stand and is stretched along z to the
                    // distance; a stand 3 m away on level ground gives a length of about 3.04 m.
                    beam.transform.localScale = new Vector3(1f, 1f, dir.magnitude);
                }
            }
        }

        /// <summary>Shows connection beams for a specific duration (standard toggle feedback).</summary>
        public void ShowConnectionEffects(float duration = 4f)
        {
            UpdateConnectionEffectsContinuous();
            // Cancels any pending stop so repeated toggles restart the duration instead of cutting
            // it short.
            CancelInvoke("StopConnectionEffects");
            Invoke("StopConnectionEffects", duration);
        }

        /// <summary>Destroys all active connection beams.</summary>
        public void StopConnectionEffects()
        {
            for (int i = 0; i < m_connectionInstances.Count; i++)
            {
                if (m_connectionInstances[i] != null)
                {
                    UnityEngine.Object.Destroy(m_connectionInstances[i]);
                }
            }
            // Cleared after destroying so the next update rebuilds the pool from zero.
            m_connectionInstances.Clear();
        }

        /// <summary>Disables connection visual beams on unload to prevent leaks.</summary>
        private void OnDisable()
        {
            // Runs when the component is disabled, so no beams stay in the world without their
            // stand.
            StopConnectionEffects();
        }

        /// <summary>Destroys all active connection beams on destroy.</summary>
        private void OnDestroy()
        {
            // Besides removing beams, unregisters the stand and releases any linking lock it held.
            StopConnectionEffects();

            // Remove from registry
            s_allRotators.Remove(this);

            // If destroyed during linking, the static reference and the ZDO lock are both cleared
            // so others can edit later.
            if (s_activeLinkingStand == this)
            {
                s_activeLinkingStand = null;
                if (m_stand != null)
                {
                    var nview = m_stand.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        nview.GetZDO().Set("InLinkMode", false);
                        nview.GetZDO().Set("LinkUser", "");
                        nview.GetZDO().Set("LinkUserID", 0L);
                    }
                }
            }
        }

        /// <summary>Safe resolution parser to get prefab string from ItemData.</summary>
        private static string GetItemPrefabName(ItemDrop.ItemData item)
        {
            // An empty string means "no item"; callers write it into the slot keys to empty them.
            if (item == null) return "";
            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name;
            }

            // Fallback when the item has no drop prefab: the first ObjectDB item with the same
            // shared m_name supplies the prefab name.
            if (ObjectDB.instance != null)
            {
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    if (prefab != null)
                    {
                        var drop = prefab.GetComponent<ItemDrop>();
                        if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                            drop.m_itemData.m_shared.m_name == item.m_shared.m_name)
                        {
                            return prefab.name;
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>Helper to find which stand physical slot index corresponds to the target VisSlot.</summary>
        private static int GetStandSlotIndexForVisSlot(ArmorStand stand, VisSlot targetSlot)
        {
            // -1 tells callers the stand has no slot for this column.
            if (stand == null || stand.m_slots == null) return -1;
            for (int i = 0; i < stand.m_slots.Count; i++)
            {
                if (stand.m_slots[i] != null)
                {
                    VisSlot currentSlot = stand.m_slots[i].m_slot;
                    // Slots are checked in order and the first match is returned; for the hand
                    // slots, BackLeft and BackRight slots are accepted as well.
                    if (currentSlot == targetSlot) return i;

                    if (targetSlot == VisSlot.HandLeft && (currentSlot == VisSlot.HandLeft || currentSlot == VisSlot.BackLeft)) return i;
                    if (targetSlot == VisSlot.HandRight && (currentSlot == VisSlot.HandRight || currentSlot == VisSlot.BackRight)) return i;
                }
            }
            return -1;
        }

        /// <summary>Updates the stand visuals based on current active row, or clears visuals if no sets are found.</summary>
        public void UpdateStandVisualsFromActiveRow()
        {
            var allSets = GetAllPopulatedSets();
            // No populated rows: draws row 0 of the first chest as set 1, which writes empty
            // values into the slots the fixed columns leave unfilled.
            if (allSets.Count == 0)
            {
                var chests = GetLinkedChests();
                if (chests.Count > 0)
                {
                    UpdateStandVisuals(chests[0], 0, 1);
                }
                return;
            }

            if (m_activeSetIndex >= allSets.Count)
            {
                // Keeps the index usable after sets were removed.
                m_activeSetIndex = 0;
            }

            if (ArmorGalleryPlugin.configRotationMode.Value == RotationMode.Chaos)
            {
                UpdateStandVisualsChaos();
            }
            else
            {
                var target = allSets[m_activeSetIndex];
                UpdateStandVisuals(target.Chest, target.ChestRow, target.GlobalSetNumber);
            }
        }

        /// <summary>Updates the armor stand's visible items based on the selected row across prefab slots.</summary>
        public void UpdateStandVisuals(Container chest, int row, int globalSetNumber)
        {
            // Re-entrant calls return at once while another update holds m_isSyncing.
            if (m_isSyncing || chest == null || m_stand == null) return;
            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            Inventory inventory = chest.GetInventory();
            if (inventory == null) return;

            int[] itemKeyHashes = GetItemKeyHashes();
            int[] variantKeyHashes = GetVariantKeyHashes();
            // Without the item key table nothing can be written; the variant table is optional.
            if (itemKeyHashes == null) return;

            m_isSyncing = true;
            nview.GetZDO().Set("ActiveSetRow", row);
            // Records which row and global set number the stand is currently showing.
            nview.GetZDO().Set("ActiveGlobalSet", globalSetNumber);

            for (int i = 0; i < m_stand.m_slots.Count; i++)
            {
                if (m_stand.m_slots[i] != null)
                {
                    m_stand.m_slots[i].m_visualName = null;
                    // The local slot fields are reset before the new values are written below.
                    m_stand.m_slots[i].m_visualVariant = -1;
                }
            }

            if (m_stand.m_visEquipment != null)
            {
                for (int i = 0; i < s_currentHashFields.Length; i++)
                {
                    if (s_currentHashFields[i] != null) s_currentHashFields[i].SetValue(m_stand.m_visEquipment, -1);
                }
            }

            ItemDrop.ItemData helmet = null, chestArmor = null, pants = null, shield = null, weapon = null, cape = null;

            // Fixed layout first: each column is taken for its slot only when its item type
            // matches.
            ItemDrop.ItemData h = inventory.GetItemAt(0, row);
            ItemDrop.ItemData c = inventory.GetItemAt(1, row);
            ItemDrop.ItemData l = inventory.GetItemAt(2, row);
            ItemDrop.ItemData sh = inventory.GetItemAt(3, row);
            ItemDrop.ItemData w = inventory.GetItemAt(4, row);
            ItemDrop.ItemData s = inventory.GetItemAt(5, row);

            if (h != null && h.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet) helmet = h;
            if (c != null && c.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) chestArmor = c;
            if (l != null && l.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs) pants = l;
            if (sh != null && sh.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) shield = sh;
            // Whether column 4 holds a usable weapon is decided by IsItemValidForSlot, with no
            // inventory context.
            if (w != null && InventoryGrid_DropItem_Patch.IsItemValidForSlot(4, w, null, -1)) weapon = w;
            if (s != null && s.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) cape = s;

            int width = inventory.GetWidth();
            // Fallback scan of the whole row, left to right, fills each still-empty slot with the
            // first fitting item; for example a helmet in column 3 with column 0 empty becomes the
            // helmet.
            for (int col = 0; col < width; col++)
            {
                ItemDrop.ItemData item = inventory.GetItemAt(col, row);
                if (item == null) continue;
                var type = item.m_shared.m_itemType;

                // The else-if chain lets one item fill at most one slot per visit.
                if (helmet == null && type == ItemDrop.ItemData.ItemType.Helmet) helmet = item;
                else if (chestArmor == null && type == ItemDrop.ItemData.ItemType.Chest) chestArmor = item;
                else if (pants == null && type == ItemDrop.ItemData.ItemType.Legs) pants = item;
                else if (shield == null && type == ItemDrop.ItemData.ItemType.Shield) shield = item;
                else if (weapon == null && InventoryGrid_DropItem_Patch.IsItemValidForSlot(4, item, null, -1)) weapon = item;
                else if (cape == null && type == ItemDrop.ItemData.ItemType.Shoulder) cape = item;
            }

            // Order must match UI_COLUMN_SLOTS, since index idx is paired with slot idx.
            ItemDrop.ItemData[] visualSlotItems = new ItemDrop.ItemData[] { helmet, chestArmor, pants, shield, weapon, cape };

            for (int idx = 0; idx < UI_COLUMN_SLOTS.Length; idx++)
            {
                VisSlot targetSlot = UI_COLUMN_SLOTS[idx];
                int physicalStandIndex = GetStandSlotIndexForVisSlot(m_stand, targetSlot);
                var item = visualSlotItems[idx];
                string itemPrefab = GetItemPrefabName(item);
                int itemVariant = (item != null) ? item.m_variant : 0;

                // A second check with the row's context; a failure writes an empty prefab and
                // variant 0 for that slot.
                bool isValid = item != null && InventoryGrid_DropItem_Patch.IsItemValidForSlot(idx, item, inventory, row);
                string finalPrefab = isValid && !string.IsNullOrEmpty(itemPrefab) ? itemPrefab : "";
                int finalVariant = isValid ? itemVariant : 0;

                // Columns the stand has no slot for are skipped.
                if (physicalStandIndex >= 0 && physicalStandIndex < itemKeyHashes.Length)
                {
                    nview.GetZDO().Set(itemKeyHashes[physicalStandIndex], finalPrefab);
                    if (variantKeyHashes != null && physicalStandIndex < variantKeyHashes.Length)
                    {
                        nview.GetZDO().Set(variantKeyHashes[physicalStandIndex], finalVariant);
                    }

                    if (isValid && item != null)
                    {
                        // The item's data is stored under the slot index in the stand's ZDO;
                        // SaveStandItemsToChest reads it back with LoadFromZDO.
                        ItemDrop.SaveToZDO(physicalStandIndex, item, nview.GetZDO());
                    }

                    if (s_setVisualItemMethod != null) s_setVisualItemMethod.Invoke(m_stand, new object[] { physicalStandIndex, finalPrefab, finalVariant });
                    // The local call updates this client at once; the RPC carries the same values
                    // to the others.
                    nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_SetVisualItem", new object[] { physicalStandIndex, finalPrefab, finalVariant });
                }
            }

            // The hand and back hashes are written after the slots, using the items chosen above.
            ApplyWeaponStance(weapon, shield);

            if (m_stand.m_visEquipment != null && s_updateVisualsMethod != null)
            {
                // Runs after the -1 reset above, so the equipment is redrawn from the new keys.
                s_updateVisualsMethod.Invoke(m_stand.m_visEquipment, null);
            }

            // Released only at the end; an early return after this flag was set does not occur in
            // this method.
            m_isSyncing = false;
        }

        /// <summary>Renders a multi-set outfit by cycling columns independently across ALL active populated sets from ALL chests.</summary>
        public void UpdateStandVisualsChaos()
        {
            if (m_isSyncing || m_stand == null) return;
            var chests = GetLinkedChests();
            // No chests means nothing to draw from; the stand is left unchanged.
            if (chests.Count == 0) return;

            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }

            int[] itemKeyHashes = GetItemKeyHashes();
            int[] variantKeyHashes = GetVariantKeyHashes();
            // Same requirement as UpdateStandVisuals: no key table, no writes.
            if (itemKeyHashes == null) return;

            m_isSyncing = true;

            for (int i = 0; i < m_stand.m_slots.Count; i++)
            {
                if (m_stand.m_slots[i] != null)
                {
                    m_stand.m_slots[i].m_visualName = null;
                    m_stand.m_slots[i].m_visualVariant = -1;
                }
            }

            if (m_stand.m_visEquipment != null)
            {
                for (int i = 0; i < s_currentHashFields.Length; i++)
                {
                    if (s_currentHashFields[i] != null) s_currentHashFields[i].SetValue(m_stand.m_visEquipment, -1);
                }
            }

            // Each column is drawn independently, so the outfit can mix items from different rows
            // and chests.
            ItemDrop.ItemData helmet = GetRandomItemInColumnAcrossChests(0);
            ItemDrop.ItemData chestArmor = GetRandomItemInColumnAcrossChests(1);
            ItemDrop.ItemData pants = GetRandomItemInColumnAcrossChests(2);
            ItemDrop.ItemData shield = GetRandomItemInColumnAcrossChests(3);
            ItemDrop.ItemData weapon = GetRandomItemInColumnAcrossChests(4);
            ItemDrop.ItemData cape = GetRandomItemInColumnAcrossChests(5);

            ItemDrop.ItemData[] visualSlotItems = new ItemDrop.ItemData[] { helmet, chestArmor, pants, shield, weapon, cape };

            for (int idx = 0; idx < UI_COLUMN_SLOTS.Length; idx++)
            {
                VisSlot targetSlot = UI_COLUMN_SLOTS[idx];
                int physicalStandIndex = GetStandSlotIndexForVisSlot(m_stand, targetSlot);
                var item = visualSlotItems[idx];
                string itemPrefab = GetItemPrefabName(item);
                int itemVariant = (item != null) ? item.m_variant : 0;

                // Checked without row context, and unlike UpdateStandVisuals no item data is saved
                // to the ZDO.
                bool isValid = item != null && InventoryGrid_DropItem_Patch.IsItemValidForSlot(idx, item, null, -1);
                string finalPrefab = isValid && !string.IsNullOrEmpty(itemPrefab) ? itemPrefab : "";
                int finalVariant = isValid ? itemVariant : 0;

                if (physicalStandIndex >= 0 && physicalStandIndex < itemKeyHashes.Length)
                {
                    nview.GetZDO().Set(itemKeyHashes[physicalStandIndex], finalPrefab);
                    if (variantKeyHashes != null && physicalStandIndex < variantKeyHashes.Length)
                    {
                        nview.GetZDO().Set(variantKeyHashes[physicalStandIndex], finalVariant);
                    }

                    if (s_setVisualItemMethod != null) s_setVisualItemMethod.Invoke(m_stand, new object[] { physicalStandIndex, finalPrefab, finalVariant });
                    nview.InvokeRPC(ZRoutedRpc.Everybody, "RPC_SetVisualItem", new object[] { physicalStandIndex, finalPrefab, finalVariant });
                }
            }

            // Stance follows the randomly chosen weapon and shield.
            ApplyWeaponStance(weapon, shield);

            if (m_stand.m_visEquipment != null && s_updateVisualsMethod != null)
            {
                s_updateVisualsMethod.Invoke(m_stand.m_visEquipment, null);
            }

            m_isSyncing = false;
        }

        /// <summary>Applies the current weapons equipped stance logic (weapon in right hand, shield in left hand).</summary>
        private void ApplyWeaponStance(ItemDrop.ItemData weaponItem, ItemDrop.ItemData shieldItem)
        {
            var nview = m_stand.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            // Reads the flag from the ZDO, so a stance randomized just before takes effect here.
            bool equipped = GetWeaponsEquipped();
            // Only a non-null weapon can count as two-handed.
            bool isTwoHanded = weaponItem != null && InventoryGrid_DropItem_Patch.IsTwoHandedWeapon(weaponItem);
            string weaponPrefab = GetItemPrefabName(weaponItem);
            string shieldPrefab = GetItemPrefabName(shieldItem);

            // Each hash is written as 0 when the prefab name is empty, i.e. when no item was
            // found.
            if (equipped)
            {
                // Weapon in hand; shield in hand unless the weapon is two-handed
                nview.GetZDO().Set(ZDOVars.s_rightItem, !string.IsNullOrEmpty(weaponPrefab) ? weaponPrefab.GetStableHashCode() : 0);
                nview.GetZDO().Set(ZDOVars.s_rightBackItem, 0);

                // With a two-handed weapon the shield goes on the back even while weapons are
                // equipped, and the left hand stays empty.
                if (isTwoHanded)
                {
                    nview.GetZDO().Set(ZDOVars.s_leftBackItem, !string.IsNullOrEmpty(shieldPrefab) ? shieldPrefab.GetStableHashCode() : 0);
                    nview.GetZDO().Set(ZDOVars.s_leftItem, 0);
                }
                else
                {
                    nview.GetZDO().Set(ZDOVars.s_leftItem, !string.IsNullOrEmpty(shieldPrefab) ? shieldPrefab.GetStableHashCode() : 0);
                    nview.GetZDO().Set(ZDOVars.s_leftBackItem, 0);
                }
            }
            else
            {
                // Weapon and shield on back
                nview.GetZDO().Set(ZDOVars.s_rightItem, 0);
                nview.GetZDO().Set(ZDOVars.s_leftItem, 0);
                nview.GetZDO().Set(ZDOVars.s_rightBackItem, !string.IsNullOrEmpty(weaponPrefab) ? weaponPrefab.GetStableHashCode() : 0);
                nview.GetZDO().Set(ZDOVars.s_leftBackItem, !string.IsNullOrEmpty(shieldPrefab) ? shieldPrefab.GetStableHashCode() : 0);
            }
        }

        /// <summary>Randomly selects a single valid item for a specific column index across ALL chests.</summary>
        private ItemDrop.ItemData GetRandomItemInColumnAcrossChests(int col)
        {
            var validOptions = new List<ItemDrop.ItemData>();

            var chests = GetLinkedChests();
            for (int c = 0; c < chests.Count; c++)
            {
                Container chest = chests[c];
                if (chest == null) continue;
                Inventory inv = chest.GetInventory();
                if (inv == null) continue;

                int rows = inv.GetHeight();
                int columns = inv.GetWidth();
                // Every cell of every row is tested, not only column col, so an item anywhere
                // qualifies if valid for that slot.
                for (int r = 0; r < rows; r++)
                {
                    for (int cIdx = 0; cIdx < columns; cIdx++)
                    {
                        ItemDrop.ItemData item = inv.GetItemAt(cIdx, r);
                        if (item != null)
                        {
                            if (InventoryGrid_DropItem_Patch.IsItemValidForSlot(col, item, inv, r))
                            {
                                // Each valid cell is added once, so an item appearing in three
                                // cells is three entries in the draw.
                                validOptions.Add(item);
                            }
                        }
                    }
                }
            }

            // Null leaves the slot empty in UpdateStandVisualsChaos.
            if (validOptions.Count == 0) return null;
            return validOptions[UnityEngine.Random.Range(0, validOptions.Count)];
        }

        /// <summary>Saves the current stand items back into the linked chest's first free slot across all chests.</summary>
        private bool SaveStandItemsToChest()
        {
            var chests = GetLinkedChests();
            if (chests.Count == 0) return false;

            var standNview = m_stand.GetComponent<ZNetView>();
            if (standNview == null || !standNview.IsValid()) return false;

            int[] itemKeyHashes = GetItemKeyHashes();
            int[] variantKeyHashes = GetVariantKeyHashes();
            // The item key table is required to read what the stand is wearing.
            if (itemKeyHashes == null) return false;

            bool hasAnyItem = false;
            // Only checks whether any slot key holds a prefab name.
            for (int i = 0; i < m_stand.m_slots.Count; i++)
            {
                string itemPrefab = standNview.GetZDO().GetString(itemKeyHashes[i], "");
                if (!string.IsNullOrEmpty(itemPrefab))
                {
                    hasAnyItem = true;
                    break;
                }
            }

            // A stand wearing nothing has nothing to save: the set index resets to 0 and true is
            // returned.
            if (!hasAnyItem)
            {
                m_activeSetIndex = 0;
                return true;
            }

            Container targetChest;
            int targetRow;
            // Needs a row that is empty across every column, not just the first six.
            if (!FindFirstEmptyChestRow(out targetChest, out targetRow))
            {
                Debug.Log("[ArmorGallery] All linked chests are full — cannot save stand items.");
                
                // Notify player that the chests are full
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Armor Gallery: All linked chests are full!", 0, null);
                }
                // Returns false with the stand's items left in its ZDO.
                return false;
            }

            var chestNview = targetChest.GetComponent<ZNetView>();
            // The chest is claimed before its inventory is modified.
            if (chestNview != null && chestNview.IsValid() && !chestNview.IsOwner())
            {
                chestNview.ClaimOwnership();
            }

            Inventory inventory = targetChest.GetInventory();
            if (inventory == null) return false;

            m_isSyncing = true;
            bool changed = false;

            // Column idx of the target row receives the item from slot idx, the same layout
            // UpdateStandVisuals reads.
            for (int idx = 0; idx < UI_COLUMN_SLOTS.Length; idx++)
            {
                VisSlot targetSlot = UI_COLUMN_SLOTS[idx];
                int physicalStandIndex = GetStandSlotIndexForVisSlot(m_stand, targetSlot);
                if (physicalStandIndex < 0 || physicalStandIndex >= itemKeyHashes.Length) continue;

                string itemPrefab = standNview.GetZDO().GetString(itemKeyHashes[physicalStandIndex], "");
                if (string.IsNullOrEmpty(itemPrefab)) continue;

                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemPrefab) : null;
                // Prefab names unknown to ObjectDB are skipped and stay on the stand.
                if (prefab == null) continue;
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null) continue;

                ItemDrop.ItemData newItem = itemDrop.m_itemData.Clone();
                // A copy of the prefab's default data is overlaid with what ItemDrop.SaveToZDO
                // stored for this slot.
                ItemDrop.LoadFromZDO(physicalStandIndex, newItem, standNview.GetZDO());
                newItem.m_gridPos = new Vector2i(idx, targetRow);

                // Placed at a fixed grid position in the row FindFirstEmptyChestRow reported
                // empty.
                inventory.AddItem(newItem, new Vector2i(idx, targetRow));
                changed = true;

                // The stand's key is cleared once the item is in the chest, so the same item is
                // not saved twice.
                standNview.GetZDO().Set(itemKeyHashes[physicalStandIndex], "");
                if (variantKeyHashes != null && physicalStandIndex < variantKeyHashes.Length)
                {
                    standNview.GetZDO().Set(variantKeyHashes[physicalStandIndex], 0);
                }

                Debug.Log(string.Format("[ArmorGallery] Saved stand item '{0}' to chest row {1}", itemPrefab, targetRow));
            }

            m_isSyncing = false;

            if (changed && inventory.m_onChanged != null)
            {
                // The change callback fires once after all items are added, not once per item.
                inventory.m_onChanged();
            }

            // Returns true even when none of the stand's items resolved to a prefab.
            return true;
        }

        /// <summary>Returns whether weapons are held in hand on the stand or carried on the back.</summary>
        public bool GetWeaponsEquipped()
        {
            if (m_stand == null) return false;
            var nview = m_stand.GetComponent<ZNetView>();
            // Defaults to false, meaning items on the back, when the flag was never written.
            return (nview != null && nview.IsValid()) ? nview.GetZDO().GetBool("WeaponsEquipped", false) : false;
        }

        /// <summary>Toggles between weapons equipped visual and weapons on back.</summary>
        public void ToggleWeaponsEquipped()
        {
            if (m_stand == null) return;
            var nview = m_stand.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                if (!nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }

                bool isEquipped = nview.GetZDO().GetBool("WeaponsEquipped", false);
                // Flips the stored flag; the refresh below redraws the stand with the new stance
                // right away.
                nview.GetZDO().Set("WeaponsEquipped", !isEquipped);
                UpdateStandVisualsFromActiveRow();
            }
        }

        /// <summary>Sets weapons equipped state directly.</summary>
        public void SetWeaponsEquipped(bool equipped)
        {
            if (m_stand == null) return;
            var nview = m_stand.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                if (!nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }
                // Only writes the flag; callers such as TryRotateSet redraw the stand afterwards.
                nview.GetZDO().Set("WeaponsEquipped", equipped);
            }
        }

        /// <summary>Randomizes the weapons stance (weapon in right hand or on back).</summary>
        public void SetRandomWeaponsEquipped()
        {
            // Equipped and on-the-back are about equally likely on each call.
            bool newState = UnityEngine.Random.value > 0.5f;
            SetWeaponsEquipped(newState);
        }

        /// <summary>Memory reference to a sequential layout slot.</summary>
        public struct SetRef
        {
            public Container Chest;
            /// <summary>
            /// Position of the chest in the linked list when the set was collected.
            /// </summary>
            public int ChestIndex;
            /// <summary>
            /// Row inside that chest's inventory.
            /// </summary>
            public int ChestRow;
            /// <summary>
            /// One-based number counting every row of every linked chest, populated or not.
            /// </summary>
            public int GlobalSetNumber;
        }
    }
}
