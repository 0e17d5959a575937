/*
 * Turns one display stand into a showcase whose outfit comes from linked containers, and persists
 * those links in the stand's shared ZDO. The links are stored three ways: a count, indexed IDs and
 * indexed positions, plus a single first-ID key. This lets them be reloaded on any client and
 * found again when a container's ID changes. Each frame, Update on the nearest client reloads and
 * resolves the links as needed. It re-renders when a linked chest closes and, on the configured
 * interval, picks the next populated row in order, at random, or per column at random. Linking
 * mode is one static stand per client, mirrored into InLinkMode, LinkUser and LinkUserID so other
 * clients draw the beams and refuse to edit at the same time. The stand's item keys are filled
 * with AG_LOCKED_HASH, which the purge and save code treat as holding no real item, while the
 * visible gear is pushed through slot caches, VisEquipment and RPC_SetVisualItem.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ArmorGallery
{
    /// <summary>
    /// One instance per stand, fetched from the same GameObject in Awake, registered in
    /// s_allRotators there and removed again in OnDestroy.
    /// </summary>
    public class ArmorGalleryRotator : MonoBehaviour
    {
        /// <summary>
        /// The stand the local client is linking, or null; only one at a time, and while it points
        /// here, pruning checks distance, saving rebuilds IDs from chests and the proximity guard
        /// in Update is skipped.
        /// </summary>
        public static ArmorGalleryRotator s_activeLinkingStand = null;
        /// <summary>
        /// Registry scanned by GetRotatorLinkingChest to find which stand already holds a chest
        /// before another stand may link it.
        /// </summary>
        public static readonly List<ArmorGalleryRotator> s_allRotators = new List<ArmorGalleryRotator>();
        /// <summary>
        /// Marker written into the stand's item keys for managed slots; the purge and save code
        /// compare against it (and the string "AG_LOCKED") to tell it apart from a real item.
        /// </summary>
        public static readonly int AG_LOCKED_HASH = StringExtensionMethods.GetStableHashCode("AG_LOCKED");

        internal ArmorStand m_stand;
        /// <summary>
        /// Seconds since the last rotation; Awake seeds it with a random offset so stands loaded
        /// together do not rotate on the same frame, e.g. a 20 s interval starts it between 0 and 5
        /// s, so the first rotation comes after 15 to 20 s.
        /// </summary>
        private float m_timer = 0f;

        /// <summary>
        /// Live references to the loaded chests; can be shorter than m_linkedChestZDOIDs while some
        /// linked chests are not loaded, and its order is what RebuildZDOIDsFromChests turns into
        /// the saved order.
        /// </summary>
        private readonly List<Container> m_linkedChests = new List<Container>();
        /// <summary>
        /// Network IDs of linked chests, the persisted side of the link list; may hold ZDOID.None
        /// entries for links known only by their saved position, which ResolveLinkedContainers
        /// tries to fill in.
        /// </summary>
        private readonly List<ZDOID> m_linkedChestZDOIDs = new List<ZDOID>();
        /// <summary>
        /// Beam objects, kept index-aligned with GetLinkedChests by
        /// UpdateConnectionEffectsContinuous and destroyed by StopConnectionEffects.
        /// </summary>
        private readonly List<GameObject> m_connectionInstances = new List<GameObject>();
        /// <summary>
        /// Index into the list returned by GetAllPopulatedSets, not a chest row;
        /// UpdateStandVisualsFromActiveRow resets it to 0 when the list has shrunk below it.
        /// </summary>
        internal int m_activeSetIndex = 0;
        /// <summary>
        /// True while a render or a save into a chest is writing; the render methods return at once
        /// while it is set.
        /// </summary>
        private bool m_isSyncing = false;
        /// <summary>
        /// Last frame's "any linked chest is open" result, used to detect the moment the last chest
        /// closes.
        /// </summary>
        private bool m_wasChestInUse = false;
        /// <summary>
        /// Set when linking starts; true means rotation was already running, so leaving link mode
        /// does not move stand items into a chest.
        /// </summary>
        private bool m_wasAlreadyEnabledBeforeLinking = false;
        private bool m_initialVisualsLoaded = false;
        /// <summary>
        /// Accumulates frame time so the linking HUD message is refreshed every 0.5 s instead of
        /// every frame.
        /// </summary>
        private float m_hudMsgTimer = 0f;

        /// <summary>
        /// Filled once from ArmorStand's static key tables by reflection; stay null if the field is
        /// not found, and every method needing them then returns early.
        /// </summary>
        private static int[] s_itemKeyHashes;
        private static int[] s_variantKeyHashes;
        private static GameObject s_connectionPrefab;

        /// <summary>
        /// VisEquipment's cached "current" hashes and variants, resolved once by reflection; the
        /// renders set them to -1 so the next CustomUpdate sees every slot as differing from what
        /// is shown. A field that is not found is left null and skipped.
        /// </summary>
        private static readonly FieldInfo[] s_currentHashFields = new FieldInfo[]
        {
            typeof(VisEquipment).GetField("m_currentHelmetItemHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentChestItemHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentLegItemHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentShoulderItemHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentLeftItemHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentRightItemHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentLeftBackItemHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentRightBackItemHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentUtilityItemHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentTrinketItemHash", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentShoulderItemVariant", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentLeftItemVariant", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
            typeof(VisEquipment).GetField("m_currentLeftBackItemVariant", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        };

        /// <summary>
        /// Chest column i of a row feeds UI_COLUMN_SLOTS[i]: 0 helmet, 1 chest, 2 legs, 3 left
        /// hand, 4 right hand, 5 shoulder; the same index is the slot number passed to
        /// IsItemValidForSlot and the column an item is placed in by SaveStandItemsToChest.
        /// </summary>
        private static readonly VisSlot[] UI_COLUMN_SLOTS = new VisSlot[]
        {
            VisSlot.Helmet, VisSlot.Chest, VisSlot.Legs, VisSlot.HandLeft, VisSlot.HandRight, VisSlot.Shoulder
        };

        /// <summary>
        /// Counts links including chests that are not loaded, so the HUD shows the stored total:
        /// with 3 saved IDs and 1 loaded chest it returns 3.
        /// </summary>
        public int GetLinkedChestCount()
        {
            // Reloads from the ZDO only when memory holds no IDs and the stand is flagged as
            // rotating, so an unlinked stand costs no ZDO reads here.
            if (m_linkedChestZDOIDs.Count == 0 && m_stand != null)
            {
                ZNetView zn = m_stand.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && zn.GetZDO().GetBool("RotationEnabled", false))
                {
                    LoadLinkedChestsFromZDO();
                }
            }
            // Fewer live chests than IDs means some are not resolved yet; ResolveLinkedContainers
            // tries to find them before counting.
            if (m_linkedChests.Count < m_linkedChestZDOIDs.Count)
            {
                ResolveLinkedContainers();
            }
            return Mathf.Max(m_linkedChests.Count, m_linkedChestZDOIDs.Count);
        }

        /// <summary>
        /// Returns the live list, not a copy; changes by the caller alter this stand's links.
        /// </summary>
        public List<ZDOID> GetLinkedChestZDOIDs()
        {
            return m_linkedChestZDOIDs;
        }

        /// <summary>
        /// First resolved chest, with a second resolve pass if the list was empty or its first
        /// entry destroyed; null when no linked chest can be found.
        /// </summary>
        public Container GetPrimaryChest()
        {
            // GetLinkedChests may itself load and resolve, so this call can change m_linkedChests
            // before it is read.
            List<Container> chests = GetLinkedChests();
            if (chests.Count > 0 && chests[0] != null)
            {
                return chests[0];
            }

            if (m_linkedChestZDOIDs.Count > 0)
            {
                ResolveLinkedContainers();
                if (m_linkedChests.Count > 0 && m_linkedChests[0] != null)
                {
                    return m_linkedChests[0];
                }
            }
            return null;
        }

        public Container GetLinkedChest()
        {
            return GetPrimaryChest();
        }

        /// <summary>
        /// Returns the live chest list after lazy loading and ValidateAndPruneLinkedChests, so
        /// during linking it also drops chests beyond the maximum distance.
        /// </summary>
        public List<Container> GetLinkedChests()
        {
            if (m_linkedChestZDOIDs.Count == 0 && m_stand != null)
            {
                ZNetView zn = m_stand.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && zn.GetZDO().GetBool("RotationEnabled", false))
                {
                    LoadLinkedChestsFromZDO();
                }
            }
            ValidateAndPruneLinkedChests();
            return m_linkedChests;
        }

        /// <summary>
        /// Replaces the ID list with the IDs of the loaded chests in their list order, skipping
        /// None and duplicates. Any ID whose chest is not currently loaded, and any None
        /// placeholder, is dropped by this call.
        /// </summary>
        private void RebuildZDOIDsFromChests()
        {
            m_linkedChestZDOIDs.Clear();
            for (int i = 0; i < m_linkedChests.Count; i++)
            {
                Container chest = m_linkedChests[i];
                if (chest != null)
                {
                    ZNetView chestZn = chest.GetComponent<ZNetView>();
                    if (chestZn != null && chestZn.IsValid())
                    {
                        ZDOID uid = chestZn.GetZDO().m_uid;
                        if (!uid.IsNone() && !m_linkedChestZDOIDs.Contains(uid))
                        {
                            m_linkedChestZDOIDs.Add(uid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks in order the live list, the ID list, each indexed ZDO ID, each saved position
        /// within 0.5 m, and finally the single LinkedChestID key. Any match after the first also
        /// adds the chest to the in-memory lists, so later checks hit the first test.
        /// </summary>
        public bool IsChestLinked(Container chest)
        {
            if (chest == null) return false;
            if (m_linkedChests.Contains(chest)) return true;

            ZNetView chestZn = chest.GetComponent<ZNetView>();
            ZDOID chestUid = chestZn != null && chestZn.IsValid() ? chestZn.GetZDO().m_uid : ZDOID.None;

            if (!chestUid.IsNone() && m_linkedChestZDOIDs.Contains(chestUid))
            {
                if (!m_linkedChests.Contains(chest)) m_linkedChests.Add(chest);
                return true;
            }

            ZNetView standZn = m_stand != null ? m_stand.GetComponent<ZNetView>() : null;
            if (standZn == null || !standZn.IsValid()) return false;

            // -1 when the key was never written, so the indexed loop is skipped and only the
            // single-key check below applies.
            int storedCount = standZn.GetZDO().GetInt("LinkedChestCount", -1);
            if (storedCount > 0)
            {
                for (int i = 0; i < storedCount; i++)
                {
                    if (!chestUid.IsNone() && standZn.GetZDO().GetZDOID("LinkedChest_" + i) == chestUid)
                    {
                        if (!m_linkedChestZDOIDs.Contains(chestUid)) m_linkedChestZDOIDs.Add(chestUid);
                        if (!m_linkedChests.Contains(chest)) m_linkedChests.Add(chest);
                        return true;
                    }

                    // Matching by position finds a chest whose ZDO ID has changed but still stands
                    // where it was linked; Vector3.zero marks an entry with no saved position.
                    Vector3 savedPos = standZn.GetZDO().GetVec3("LinkedChestPos_" + i, Vector3.zero);
                    if (savedPos != Vector3.zero)
                    {
                        if (Vector3.Distance(chest.transform.position, savedPos) < 0.5f)
                        {
                            if (!chestUid.IsNone() && !m_linkedChestZDOIDs.Contains(chestUid)) m_linkedChestZDOIDs.Add(chestUid);
                            if (!m_linkedChests.Contains(chest)) m_linkedChests.Add(chest);
                            return true;
                        }
                    }
                }
            }

            // Single-ID key checked last, for stands that carry only LinkedChestID and no indexed
            // entries.
            if (!chestUid.IsNone() && standZn.GetZDO().GetZDOID("LinkedChestID") == chestUid)
            {
                if (!m_linkedChestZDOIDs.Contains(chestUid)) m_linkedChestZDOIDs.Add(chestUid);
                if (!m_linkedChests.Contains(chest)) m_linkedChests.Add(chest);
                return true;
            }

            return false;
        }

        public int GetCurrentPose()
        {
            if (m_stand == null) return 0;
            ZNetView zn = m_stand.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return 0;
            // Pose index read from the shared ZDO; 0 whenever the stand or its network view is
            // unavailable.
            return zn.GetZDO().GetInt(ZDOVars.s_pose, 0);
        }

        /// <summary>
        /// The stand's own pose count when positive, otherwise 8.
        /// </summary>
        public int GetMaxPoses()
        {
            if (m_stand != null && m_stand.m_poseCount > 0)
            {
                return m_stand.m_poseCount;
            }
            return 8;
        }

        /// <summary>
        /// Steps to the next pose with wrap-around and reports it 1-based: with 8 poses, pose 7
        /// becomes 0 and the message reads "Pose 1/8". The change goes out through RPC_SetPose
        /// instead of a direct ZDO write.
        /// </summary>
        public void CyclePose()
        {
            if (m_stand == null) return;
            ZNetView zn = m_stand.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;

            int maxPoses = GetMaxPoses();
            int currentPose = zn.GetZDO().GetInt(ZDOVars.s_pose, 0);
            int nextPose = (currentPose + 1) % maxPoses;

            zn.InvokeRPC(0L, "RPC_SetPose", new object[] { nextPose });

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("Armor Stand: Pose {0}/{1}", nextPose + 1, maxPoses));
            }
        }

        public void SetPose(int poseIndex)
        {
            if (m_stand == null) return;
            ZNetView zn = m_stand.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;

            int maxPoses = GetMaxPoses();
            // Out-of-range requests are clamped, not rejected: with 8 poses, 20 becomes 7 and -3
            // becomes 0.
            int targetPose = Mathf.Clamp(poseIndex, 0, maxPoses - 1);
            zn.InvokeRPC(0L, "RPC_SetPose", new object[] { targetPose });
        }

        /// <summary>
        /// Picks uniformly among all poses except index 14, so with 16 poses there are 15
        /// candidates; stands with 14 or fewer poses lose none.
        /// </summary>
        public void SetRandomPose()
        {
            int maxPoses = GetMaxPoses();
            // A stand with a single pose has nothing to change to.
            if (maxPoses <= 1) return;

            List<int> validPoses = new List<int>();
            for (int i = 0; i < maxPoses; i++)
            {
                if (i == 14) continue;

                validPoses.Add(i);
            }

            // Unreachable with maxPoses above 1, but it keeps Random.Range from being called on an
            // empty list.
            if (validPoses.Count == 0) return;
            int picked = validPoses[UnityEngine.Random.Range(0, validPoses.Count)];
            SetPose(picked);
        }

        private static int[] GetItemKeyHashes()
        {
            if (s_itemKeyHashes == null)
            {
                // Reads the static array from ArmorStand once; because the cache checks for null,
                // a failed lookup is retried on every call.
                FieldInfo hashField = typeof(ArmorStand).GetField("s_itemKeyHashes", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (hashField != null)
                {
                    s_itemKeyHashes = (int[])hashField.GetValue(null);
                }
            }
            return s_itemKeyHashes;
        }

        private static int[] GetVariantKeyHashes()
        {
            if (s_variantKeyHashes == null)
            {
                FieldInfo varField = typeof(ArmorStand).GetField("s_variantKeyHashes", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (varField != null)
                {
                    s_variantKeyHashes = (int[])varField.GetValue(null);
                }
            }
            return s_variantKeyHashes;
        }

        private void Awake()
        {
            // The stand component must sit on the same GameObject; every other method returns
            // early while it is null.
            m_stand = GetComponent<ArmorStand>();
            // Random start offset between 0 and a quarter of the interval, read from config once
            // here.
            m_timer = UnityEngine.Random.Range(0f, ArmorGalleryPlugin.configRotationInterval.Value * 0.25f);

            if (!s_allRotators.Contains(this))
            {
                s_allRotators.Add(this);
            }
        }

        /// <summary>
        /// Disables the component on a dedicated server so Update never runs there. Otherwise, for
        /// a stand already flagged as rotating, it takes ownership, stops the stand's own periodic
        /// UpdateVisual, loads links and strips any real items from the stand's keys before the
        /// first render.
        /// </summary>
        private void Start()
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                enabled = false;
            }
            else
            {
                if (m_stand == null) return;
                ZNetView znView = m_stand.GetComponent<ZNetView>();
                if (znView != null && znView.IsValid() && znView.GetZDO().GetBool("RotationEnabled", false))
                {
                    if (!znView.IsOwner())
                    {
                        znView.ClaimOwnership();
                    }
                    // Stops the stand's repeating refresh so it does not overwrite the
                    // chest-driven visuals; ClearLink restarts it when the stand is unlinked.
                    m_stand.CancelInvoke("UpdateVisual");
                    LoadLinkedChestsFromZDO();
                    PurgeLegacyStandZDOItemData();
                    // Chests may not be loaded yet; in that case Update performs the first render
                    // once they resolve.
                    if (m_linkedChests.Count > 0)
                    {
                        UpdateStandVisualsFromActiveRow();
                        m_initialVisualsLoaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// For each stand item key, a real item (an int hash other than AG_LOCKED_HASH, or a string
        /// other than "AG_LOCKED") is spawned as a pickup at the drop point. Every key, holding an
        /// item or not, is then overwritten with AG_LOCKED_HASH and its item string cleared, and
        /// the stand is flagged AG_Locked.
        /// </summary>
        private void PurgeLegacyStandZDOItemData()
        {
            if (m_stand == null) return;
            ZNetView zn = m_stand.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;

            int[] itemHashes = GetItemKeyHashes();
            if (itemHashes == null) return;

            bool droppedAny = false;
            for (int i = 0; i < itemHashes.Length; i++)
            {
                int vanillaHash = zn.GetZDO().GetInt(itemHashes[i], 0);
                // The same key may hold a string instead of an int; the string is only read when
                // the int read gives 0.
                string legacyName = vanillaHash == 0 ? zn.GetZDO().GetString(itemHashes[i], "") : null;

                if ((vanillaHash != 0 && vanillaHash != AG_LOCKED_HASH) || (!string.IsNullOrEmpty(legacyName) && legacyName != "AG_LOCKED"))
                {
                    GameObject prefab = null;
                    if (ObjectDB.instance != null)
                    {
                        if (vanillaHash != 0)
                        {
                            prefab = ObjectDB.instance.GetItemPrefab(vanillaHash);
                        }
                        else if (!string.IsNullOrEmpty(legacyName))
                        {
                            prefab = ObjectDB.instance.GetItemPrefab(legacyName);
                        }
                    }

                    if (prefab != null && prefab.GetComponent<ItemDrop>() != null)
                    {
                        // Falls back to half a metre above the stand when it has no drop spawn
                        // point; the rotation falls back to identity.
                        Vector3 dropPos = m_stand.m_dropSpawnPoint != null ? m_stand.m_dropSpawnPoint.position : m_stand.transform.position + Vector3.up * 0.5f;
                        Quaternion dropRot = m_stand.m_dropSpawnPoint != null ? m_stand.m_dropSpawnPoint.rotation : Quaternion.identity;

                        GameObject instance = UnityEngine.Object.Instantiate(prefab, dropPos, dropRot);
                        ItemDrop drop = instance.GetComponent<ItemDrop>();
                        if (drop != null)
                        {
                            // Fills the spawned item from the stand's stored data for slot i, so
                            // the pickup carries that slot's item data rather than the prefab's
                            // defaults.
                            ItemDrop.LoadFromZDO(drop.m_itemData, zn.GetZDO(), i);
                            Rigidbody rigid = instance.GetComponent<Rigidbody>();
                            if (rigid != null)
                            {
                                // Small upward push so the pickup pops out of the stand.
                                rigid.linearVelocity = Vector3.up * 4f;
                            }
                            droppedAny = true;
                        }
                    }
                }

                // Runs for every key, not only those that held an item, so afterwards all slot
                // keys hold the marker.
                zn.GetZDO().Set(itemHashes[i], AG_LOCKED_HASH, false);
                zn.GetZDO().Set(ZDOVars.s_item + i, "");
            }

            zn.GetZDO().Set("AG_Locked", true);

            if (droppedAny && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#FFD700>Armor Gallery: Gear attached during vanilla session was safely dropped at the stand.</color>");
            }
        }

        /// <summary>
        /// Per frame: draws link beams when this stand is in link mode on any client, then, on the
        /// client nearest the stand, loads links, renders once, re-renders when a chest closes and
        /// rotates on the interval.
        /// </summary>
        private void Update()
        {
            if (!ArmorGalleryPlugin.configEnabled.Value)
            {
                return;
            }

            if (m_stand == null) return;

            ZNetView zn = m_stand.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;

            // Show connection lines while this stand is being linked, locally or by another player
            bool localContinuous = (s_activeLinkingStand == this);
            // Set by whichever client is linking, so every client near the stand draws the beams,
            // not only the one editing.
            bool remoteContinuous = zn.GetZDO().GetBool("InLinkMode", false);

            if (localContinuous || remoteContinuous)
            {
                UpdateConnectionEffectsContinuous();

                if (localContinuous && Player.m_localPlayer != null)
                {
                    m_hudMsgTimer += Time.deltaTime;
                    // Resetting to 0 instead of subtracting keeps the message at roughly two
                    // refreshes a second without catching up after a slow frame.
                    if (m_hudMsgTimer >= 0.5f)
                    {
                        m_hudMsgTimer = 0f;
                        string useKeyStr = ArmorGalleryPlugin.GetUseKeyName();
                        string modKeyStr = ArmorGalleryPlugin.configModifierKey.Value.ToString();
                        int count = GetLinkedChestCount();
                        string countStr = string.Format("{0} chest{1} linked", count, count == 1 ? "" : "s");
                        string linkMsg = string.Format("<color=#FFD700><b>[ARMOR GALLERY: LINKING MODE]</b></color>\n<color=#FFFFFF>{0}\n• Aim at chest + [{1}] to toggle link\n• Aim at stand + [{2} + {1}] to exit</color>", countStr, useKeyStr, modKeyStr);
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, linkMsg);
                    }
                }
            }
            else
            {
                // If not actively linking, stop continuous connection lines on this client
                if (m_connectionInstances.Count > 0)
                {
                    StopConnectionEffects();
                }
            }

            // Process dynamic rotation only if linked and enabled on ZDO
            if (!zn.GetZDO().GetBool("RotationEnabled", false)) return;
            // A stand that was no gallery before this linking is drawn only when linking ends, so
            // the gear hanging on it is still there for SaveStandItemsToChest.
            if (s_activeLinkingStand == this && !m_wasAlreadyEnabledBeforeLinking) return;

            // Dedicated servers do not run the rotation
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            // No local player means no rotation.
            if (Player.m_localPlayer == null) return;

            // Lazy load and resolve mirror GetLinkedChestCount, so links appear once the stand's
            // ZDO and chests arrive.
            if (m_linkedChestZDOIDs.Count == 0)
            {
                LoadLinkedChestsFromZDO();
            }
            if (m_linkedChests.Count < m_linkedChestZDOIDs.Count)
            {
                ResolveLinkedContainers();
            }

            // Performance Guard:
            // Only the closest player within 64m drives visual sync and rotation timers
            if (s_activeLinkingStand != this)
            {
                // Only the client whose player is closest within 64 m drives rotation, so one
                // client writes the stand at a time; the stand this client is linking skips the
                // check.
                Player closestPlayer = Player.GetClosestPlayer(m_stand.transform.position, 64f);
                if (closestPlayer == null || closestPlayer != Player.m_localPlayer)
                {
                    return;
                }
            }

            // Ownership claim to trigger visual sync propagation
            if (!zn.IsOwner())
            {
                // Taken every frame on the driving client so the ZDO writes below are made by the
                // owner.
                zn.ClaimOwnership();
            }

            // Evaluate initial visual state
            if (!m_initialVisualsLoaded && m_linkedChests.Count > 0)
            {
                // First render once chests resolve, after stopping the stand's own refresh as
                // Start does.
                m_stand.CancelInvoke("UpdateVisual");
                UpdateStandVisualsFromActiveRow();
                m_initialVisualsLoaded = true;
            }

            // Nothing is rendered and the timer does not advance while no chest is loaded.
            if (m_linkedChests.Count == 0)
            {
                return;
            }

            bool anyInUse = false;
            // Any open linked chest counts; the render and the timed rotation both wait until all
            // are closed.
            for (int i = 0; i < m_linkedChests.Count; i++)
            {
                if (m_linkedChests[i] != null && m_linkedChests[i].IsInUse())
                {
                    anyInUse = true;
                    break;
                }
            }

            // Set change detection: chest-in-use falling transition
            if (m_wasChestInUse && !anyInUse)
            {
                // Chest was just closed; update visuals to reflect contents
                UpdateStandVisualsFromActiveRow();
            }
            m_wasChestInUse = anyInUse;

            m_timer += Time.deltaTime;
            if (m_timer >= ArmorGalleryPlugin.configRotationInterval.Value)
            {
                // Reset to 0 instead of subtracting, so time past the interval is dropped;
                // TryRotateSet may still skip if a chest opens in between.
                m_timer = 0f;
                TryRotateSet();
            }
        }

        /// <summary>
        /// Writes the link list into the stand ZDO: LinkedChestCount, LinkedChest_i and
        /// LinkedChestPos_i per entry, LinkedChestID as the first ID, and RotationEnabled.
        /// </summary>
        public void SaveLinkedChestsToZDO()
        {
            if (m_stand == null) return;
            ZNetView standZn = m_stand.GetComponent<ZNetView>();
            if (standZn == null || !standZn.IsValid()) return;

            if (!standZn.IsOwner())
            {
                standZn.ClaimOwnership();
            }

            // While linking, or when every ID has a loaded chest, the ID list is rebuilt from the
            // chests, which also drops removed links. Otherwise IDs of loaded chests are only
            // merged in, so with 3 stored IDs and 1 loaded chest all 3 stay saved.
            if (s_activeLinkingStand == this || (m_linkedChests.Count > 0 && m_linkedChests.Count >= m_linkedChestZDOIDs.Count))
            {
                RebuildZDOIDsFromChests();
            }
            else
            {
                for (int i = 0; i < m_linkedChests.Count; i++)
                {
                    Container chest = m_linkedChests[i];
                    if (chest != null)
                    {
                        ZNetView chestZn = chest.GetComponent<ZNetView>();
                        if (chestZn != null && chestZn.IsValid())
                        {
                            ZDOID uid = chestZn.GetZDO().m_uid;
                            if (!uid.IsNone() && !m_linkedChestZDOIDs.Contains(uid))
                            {
                                m_linkedChestZDOIDs.Add(uid);
                            }
                        }
                    }
                }
            }

            // Old count read before writing, so trailing entries from a longer list can be
            // blanked.
            int oldCount = standZn.GetZDO().GetInt("LinkedChestCount", 0);
            standZn.GetZDO().Set("LinkedChestCount", m_linkedChestZDOIDs.Count);

            for (int i = 0; i < m_linkedChestZDOIDs.Count; i++)
            {
                standZn.GetZDO().Set("LinkedChest_" + i, m_linkedChestZDOIDs[i]);
                // A position is only written from the loaded chest with this entry's ID, since
                // the two lists need not share an order; entries without one keep whatever
                // position was stored.
                for (int j = 0; j < m_linkedChests.Count; j++)
                {
                    ZNetView chestZn = m_linkedChests[j] != null ? m_linkedChests[j].GetComponent<ZNetView>() : null;
                    if (chestZn != null && chestZn.IsValid() && chestZn.GetZDO().m_uid == m_linkedChestZDOIDs[i])
                    {
                        standZn.GetZDO().Set("LinkedChestPos_" + i, m_linkedChests[j].transform.position);
                    }
                }
            }

            // Blanks entries past the new end: shrinking from 5 to 3 links clears indices 3 and 4
            // to None and zero.
            for (int i = m_linkedChestZDOIDs.Count; i < oldCount; i++)
            {
                standZn.GetZDO().Set("LinkedChest_" + i, ZDOID.None);
                standZn.GetZDO().Set("LinkedChestPos_" + i, Vector3.zero);
            }

            // LinkedChestID mirrors the first ID and is the fallback read by IsChestLinked and
            // LoadLinkedChestsFromZDO.
            if (m_linkedChestZDOIDs.Count > 0)
            {
                standZn.GetZDO().Set("LinkedChestID", m_linkedChestZDOIDs[0]);
            }
            else
            {
                standZn.GetZDO().Set("LinkedChestID", ZDOID.None);
            }

            // Rotation is switched on or off purely by whether any ID remains.
            standZn.GetZDO().Set("RotationEnabled", m_linkedChestZDOIDs.Count > 0);
            UnityEngine.Debug.Log(string.Format("[ArmorGallery] SaveLinkedChestsToZDO: stand at {0}, count={1}", m_stand.transform.position, m_linkedChestZDOIDs.Count));
        }

        /// <summary>
        /// Rebuilds the ID list from the stand ZDO, then resolves chests. An indexed entry holding
        /// None but with a saved position is kept as a None placeholder for ResolveLinkedContainers
        /// to match by position; entries with neither are skipped. When nothing indexed is found,
        /// the single LinkedChestID key is used.
        /// </summary>
        public void LoadLinkedChestsFromZDO()
        {
            if (m_stand == null) return;

            ZNetView standZn = m_stand.GetComponent<ZNetView>();
            if (standZn == null || !standZn.IsValid()) return;

            m_linkedChestZDOIDs.Clear();
            // -1 when never written, which skips the indexed read and falls through to the
            // single-key fallback.
            int count = standZn.GetZDO().GetInt("LinkedChestCount", -1);
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    ZDOID uid = standZn.GetZDO().GetZDOID("LinkedChest_" + i);
                    if (!uid.IsNone())
                    {
                        if (!m_linkedChestZDOIDs.Contains(uid))
                        {
                            m_linkedChestZDOIDs.Add(uid);
                        }
                    }
                    else
                    {
                        Vector3 posVal = standZn.GetZDO().GetVec3("LinkedChestPos_" + i, Vector3.zero);
                        if (posVal != Vector3.zero)
                        {
                            m_linkedChestZDOIDs.Add(ZDOID.None);
                        }
                    }
                }
            }

            if (m_linkedChestZDOIDs.Count == 0)
            {
                ZDOID legacyId = standZn.GetZDO().GetZDOID("LinkedChestID");
                if (!legacyId.IsNone() && !m_linkedChestZDOIDs.Contains(legacyId))
                {
                    m_linkedChestZDOIDs.Add(legacyId);
                }
            }

            UnityEngine.Debug.Log(string.Format("[ArmorGallery] LoadLinkedChestsFromZDO: stand at {0}, ZDO count={1}, loaded ZDOIDs={2}", m_stand.transform.position, count, m_linkedChestZDOIDs.Count));

            ResolveLinkedContainers();
        }

        /// <summary>
        /// Drops destroyed chests, then for each ID finds its chest among those already loaded,
        /// then in the scene by ID, then by a 0.5 m physics search at the saved position. A chest
        /// found by position replaces the stored ID in memory and in the ZDO. Found chests are
        /// appended, so chest order follows discovery.
        /// </summary>
        public void ResolveLinkedContainers()
        {
            for (int i = m_linkedChests.Count - 1; i >= 0; i--)
            {
                // Destroyed Unity objects compare equal to null, so this removes chests whose
                // objects are gone.
                if (m_linkedChests[i] == null)
                {
                    m_linkedChests.RemoveAt(i);
                }
            }

            // Without a scene, only the pruning above happens and the IDs stay unresolved.
            if (ZNetScene.instance == null || m_stand == null) return;

            ZNetView standZn = m_stand.GetComponent<ZNetView>();

            for (int i = 0; i < m_linkedChestZDOIDs.Count; i++)
            {
                ZDOID uid = m_linkedChestZDOIDs[i];
                GameObject go = null;

                if (!uid.IsNone())
                {
                    for (int j = 0; j < m_linkedChests.Count; j++)
                    {
                        Container c = m_linkedChests[j];
                        if (c != null)
                        {
                            ZNetView cZn = c.GetComponent<ZNetView>();
                            if (cZn != null && cZn.IsValid() && cZn.GetZDO().m_uid == uid)
                            {
                                go = c.gameObject;
                                break;
                            }
                        }
                    }

                    if (go == null)
                    {
                        // Returns null when the object is not loaded near this client, leaving the
                        // position search as the last resort.
                        go = ZNetScene.instance.FindInstance(uid);
                    }
                }

                if (go == null && standZn != null && standZn.IsValid())
                {
                    // Index i of the ID list is paired with LinkedChestPos_i, so this search
                    // relies on the ID list keeping the saved order.
                    Vector3 posVal = standZn.GetZDO().GetVec3("LinkedChestPos_" + i, Vector3.zero);
                    if (posVal != Vector3.zero)
                    {
                        Collider[] hits = Physics.OverlapSphere(posVal, 0.5f);
                        for (int j = 0; j < hits.Length; j++)
                        {
                            Container cont = hits[j].GetComponentInParent<Container>();
                            // Only accepted container types are taken, so other containers near
                            // the saved spot are not linked by accident.
                            if (cont != null && IsAcceptableContainer(cont, out _))
                            {
                                go = cont.gameObject;
                                ZNetView znHit = cont.GetComponent<ZNetView>();
                                if (znHit != null && znHit.IsValid())
                                {
                                    ZDOID newUid = znHit.GetZDO().m_uid;
                                    if (!newUid.IsNone())
                                    {
                                        // Writes the found chest's current ID back so later loads
                                        // find it directly by ID.
                                        m_linkedChestZDOIDs[i] = newUid;
                                        standZn.GetZDO().Set("LinkedChest_" + i, newUid);
                                    }
                                }
                                break;
                            }
                        }
                    }
                }

                if (go != null)
                {
                    Container cont = go.GetComponent<Container>();
                    if (cont != null && !m_linkedChests.Contains(cont))
                    {
                        m_linkedChests.Add(cont);
                    }
                }
            }
        }

        /// <summary>
        /// Outside linking, it only resolves when chests are missing or none are loaded. While this
        /// stand is being linked, it unlinks every chest farther than the configured maximum and
        /// saves the shorter list.
        /// </summary>
        private void ValidateAndPruneLinkedChests()
        {
            if (s_activeLinkingStand != this)
            {
                if (m_linkedChests.Count < m_linkedChestZDOIDs.Count || m_linkedChests.Count == 0)
                {
                    ResolveLinkedContainers();
                }
                return;
            }

            bool changed = false;
            for (int i = m_linkedChests.Count - 1; i >= 0; i--)
            {
                Container chest = m_linkedChests[i];
                if (chest == null) continue;

                // Measured from the rotator's transform, the same point ToggleChestLink measures
                // from.
                float dist = Vector3.Distance(transform.position, chest.transform.position);
                if (dist > ArmorGalleryPlugin.configMaxLinkDistance.Value)
                {
                    UnityEngine.Debug.Log(string.Format("[ArmorGallery] Chest at {0} exceeded max distance ({1:F1}m > {2}m), unlinking.", chest.transform.position, dist, ArmorGalleryPlugin.configMaxLinkDistance.Value));
                    m_linkedChests.RemoveAt(i);
                    changed = true;
                }
            }

            if (changed)
            {
                // Rebuilding from chests before saving is what removes the pruned IDs; a
                // merge-only save would keep them.
                RebuildZDOIDsFromChests();
                SaveLinkedChestsToZDO();
            }
        }

        /// <summary>
        /// Leaving link mode clears the shared edit flags, then either starts rotation (moving
        /// stand items into a chest the first time, or unlinking when they cannot all be moved) or
        /// fully unlinks when no links remain. Entering refuses when another player holds the edit
        /// flags, records whether rotation was already on, writes this player as editor and draws
        /// the beams.
        /// </summary>
        public void ToggleLinkingMode()
        {
            string useKeyStr = ArmorGalleryPlugin.GetUseKeyName();
            if (s_activeLinkingStand == this)
            {
                s_activeLinkingStand = null;
                ValidateAndPruneLinkedChests();

                ZNetView myZn = m_stand.GetComponent<ZNetView>();
                if (myZn != null && myZn.IsValid())
                {
                    if (!myZn.IsOwner())
                    {
                        myZn.ClaimOwnership();
                    }
                    myZn.GetZDO().Set("InLinkMode", false);
                    myZn.GetZDO().Set("LinkUser", "");
                    myZn.GetZDO().Set("LinkUserID", 0L);

                    if (m_linkedChests.Count > 0 || m_linkedChestZDOIDs.Count > 0)
                    {
                        // Linking actively ACTIVATES/RESUMES the rotating manager
                        if (!m_wasAlreadyEnabledBeforeLinking)
                        {
                            // Only when rotation was off before linking: gear hanging on the stand
                            // is moved into the first empty chest row so it becomes one of the
                            // sets. Gear that cannot be moved stays on the stand, which is then
                            // left unlinked instead of being locked and drawn over it.
                            if (!SaveStandItemsToChest())
                            {
                                ClearLink();
                                StopConnectionEffects();
                                return;
                            }
                        }

                        myZn.GetZDO().Set("RotationEnabled", true);
                        myZn.GetZDO().Set("AG_Locked", true);
                        SaveLinkedChestsToZDO();
                        m_timer = 0f;

                        // Set before rendering so Update does not render a second time.
                        m_initialVisualsLoaded = true;
                        UpdateStandVisualsFromActiveRow();
                        StopConnectionEffects();

                        if (Player.m_localPlayer != null)
                        {
                            int count = GetLinkedChestCount();
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("Armor Gallery: Linking Mode Finished ({0} chest{1} linked)", count, count == 1 ? "" : "s"));
                        }
                    }
                    else
                    {
                        // No chests linked! Automatically unlink and restore vanilla; a stand that
                        // was no gallery before keeps the gear hanging on it.
                        if (m_wasAlreadyEnabledBeforeLinking) ClearStandItemsAndVisuals(unlinking: true);
                        ClearLink();
                        StopConnectionEffects();
                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Armor Gallery: Linking Mode Finished (Unlinked)");
                        }
                    }
                }
            }
            else
            {
                ZNetView zn = m_stand.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid())
                {
                    bool remoteInLinkMode = zn.GetZDO().GetBool("InLinkMode", false);
                    long remoteUserID = zn.GetZDO().GetLong("LinkUserID", 0L);
                    long localPlayerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

                    // Blocked only by a different non-zero player ID; the same player can
                    // re-enter, and an ID of 0 counts as no editor.
                    if (remoteInLinkMode && remoteUserID != 0L && remoteUserID != localPlayerID)
                    {
                        string remoteUserName = zn.GetZDO().GetString("LinkUser", "another player");
                        // GetString can return an empty string even with a default, so the name is
                        // defaulted again.
                        if (string.IsNullOrEmpty(remoteUserName)) remoteUserName = "another player";

                        if (Player.m_localPlayer != null)
                        {
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("Armor Gallery: Stand is currently being edited by {0}!", remoteUserName));
                        }
                        return;
                    }

                    if (!zn.IsOwner())
                    {
                        zn.ClaimOwnership();
                    }

                    // Capture pre-linking rotation state: is this stand ALREADY managed?
                    m_wasAlreadyEnabledBeforeLinking = zn.GetZDO().GetBool("RotationEnabled", false);

                    zn.GetZDO().Set("InLinkMode", true);
                    zn.GetZDO().Set("LinkUser", Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "A Viking");
                    zn.GetZDO().Set("LinkUserID", localPlayerID);
                }

                s_activeLinkingStand = this;
                // Pulls stored links first so existing chests show up in the count and the beams
                // straight away.
                LoadLinkedChestsFromZDO(); // Pull existing links from ZDO into client memory
                UpdateConnectionEffectsContinuous();
                if (Player.m_localPlayer != null)
                {
                    int count = GetLinkedChestCount();
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("Armor Gallery: Linking Mode Started ({0} chest{1} linked).\nLook at a chest and press [{2}] to toggle link.", count, count == 1 ? "" : "s", useKeyStr));
                }
            }
        }

        /// <summary>
        /// Finds the stand that has linked a chest: first through every registered rotator, then
        /// through stands found by physics within the maximum link distance plus 2 m. IsChestLinked
        /// may add the chest to a rotator's in-memory lists along the way.
        /// </summary>
        public static ArmorGalleryRotator GetRotatorLinkingChest(Container chest)
        {
            if (chest == null) return null;
            foreach (ArmorGalleryRotator rotator in s_allRotators)
            {
                if (rotator != null && rotator.m_stand != null && rotator.IsChestLinked(chest))
                {
                    return rotator;
                }
            }
            float searchRadius = ArmorGalleryPlugin.configMaxLinkDistance.Value + 2f;
            Collider[] nearbyColliders = Physics.OverlapSphere(chest.transform.position, searchRadius);
            foreach (Collider col in nearbyColliders)
            {
                ArmorStand standComp = col.GetComponentInParent<ArmorStand>();
                if (standComp != null)
                {
                    ArmorGalleryRotator rotator = standComp.GetComponent<ArmorGalleryRotator>();
                    if (rotator != null && rotator.IsChestLinked(chest))
                    {
                        return rotator;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// One populated row. ChestIndex is the position in the linked list; GlobalSetNumber counts
        /// every row of every chest in order, empty rows included, so a set keeps its number when
        /// other rows empty.
        /// </summary>
        public struct SetRef
        {
            public Container Chest;
            public int ChestIndex;
            public int ChestRow;
            public int GlobalSetNumber;
        }

        /// <summary>
        /// Accepts only the six chest prefab names listed; on success failReason is left empty.
        /// </summary>
        public static bool IsAcceptableContainer(Container container, out string failReason)
        {
            failReason = "";
            if (container == null)
            {
                failReason = "Invalid container!";
                return false;
            }

            string prefabName = Utils.GetPrefabName(container.gameObject);
            if (prefabName != "piece_chest_wood" && prefabName != "piece_chest_barrel" &&
                prefabName != "piece_chest" && prefabName != "piece_chest_blackmetal" &&
                prefabName != "piece_chest_grausten" && prefabName != "piece_chest_warderobe")
            {
                failReason = "Only standard chests (Wood, Barrel, Reinforced, Black Metal, Grausten) and Wardrobes can be linked!";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlinks a chest that is linked, otherwise links it, after checking distance and
        /// container type, and returns whether anything changed. Linking is refused when another
        /// stand holds the chest or the cap is reached. Both paths save at once and show the beams
        /// for 6 s.
        /// </summary>
        public bool ToggleChestLink(Container chest)
        {
            if (chest == null) return false;

            float dist = Vector3.Distance(transform.position, chest.transform.position);
            if (dist > ArmorGalleryPlugin.configMaxLinkDistance.Value)
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("Armor Gallery: Container is too far away ({0:F1}m > {1}m max)!", dist, ArmorGalleryPlugin.configMaxLinkDistance.Value));
                }
                return false;
            }

            if (!IsAcceptableContainer(chest, out string failReason))
            {
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Armor Gallery: " + failReason);
                }
                return false;
            }

            if (IsChestLinked(chest))
            {
                Container toRemove = null;
                for (int i = 0; i < m_linkedChests.Count; i++)
                {
                    // Also matches a different object standing within 0.2 m, so a chest recognised
                    // by IsChestLinked through its saved position is removed as the same link.
                    if (m_linkedChests[i] == chest || (m_linkedChests[i] != null && Vector3.Distance(m_linkedChests[i].transform.position, chest.transform.position) < 0.2f))
                    {
                        toRemove = m_linkedChests[i];
                        break;
                    }
                }

                if (toRemove != null)
                {
                    m_linkedChests.Remove(toRemove);
                }
                else
                {
                    m_linkedChests.Remove(chest);
                }

                // Rebuilding from the chests is what actually drops the unlinked ID before saving.
                RebuildZDOIDsFromChests();
                SaveLinkedChestsToZDO();

                // Removing the last link unlinks the stand completely instead of leaving it
                // rotating over nothing. A stand that was no gallery before this linking is
                // neither cleared nor drawn, so the gear hanging on it is still there when
                // linking ends.
                bool keepsGear = s_activeLinkingStand == this && !m_wasAlreadyEnabledBeforeLinking;
                if (m_linkedChests.Count == 0 && m_linkedChestZDOIDs.Count == 0)
                {
                    if (!keepsGear) ClearStandItemsAndVisuals(unlinking: true);
                    ClearLink();
                }
                else if (!keepsGear)
                {
                    UpdateStandVisualsFromActiveRow();
                }

                ShowConnectionEffects(6.0f);
                if (Player.m_localPlayer != null)
                {
                    int count = GetLinkedChestCount();
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("Armor Gallery: Chest Unlinked ({0} chest{1} remaining)", count, count == 1 ? "" : "s"));
                }
                return true;
            }
            else
            {
                // This stand has just failed IsChestLinked for the chest, so only another stand
                // can be returned here.
                ArmorGalleryRotator otherRotator = GetRotatorLinkingChest(chest);
                if (otherRotator != null && otherRotator != this)
                {
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Armor Gallery: Chest is already linked to another Armor Stand!");
                    }
                    return false;
                }

                // The cap counts loaded chests only; links whose chests are not loaded do not
                // count against it.
                if (m_linkedChests.Count >= ArmorGalleryPlugin.configMaxLinkedChests.Value)
                {
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("Armor Gallery: Maximum linked chests reached ({0}/{1})!", m_linkedChests.Count, ArmorGalleryPlugin.configMaxLinkedChests.Value));
                    }
                    return false;
                }

                if (!m_linkedChests.Contains(chest))
                {
                    m_linkedChests.Add(chest);
                }

                RebuildZDOIDsFromChests();
                SaveLinkedChestsToZDO();

                ShowConnectionEffects(6.0f);
                if (Player.m_localPlayer != null)
                {
                    int count = GetLinkedChestCount();
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("Armor Gallery: Chest Linked ({0}/{1} chests linked)", count, ArmorGalleryPlugin.configMaxLinkedChests.Value));
                }
                return true;
            }
        }

        /// <summary>
        /// Removes a destroyed chest from the links and saves; when none remain the stand is
        /// unlinked, otherwise it re-renders from the remaining sets.
        /// </summary>
        public void OnChestDestroyed(Container chest)
        {
            if (chest != null)
            {
                m_linkedChests.Remove(chest);
                RebuildZDOIDsFromChests();
                SaveLinkedChestsToZDO();

                if (m_linkedChestZDOIDs.Count == 0 && m_linkedChests.Count == 0)
                {
                    ClearStandItemsAndVisuals(unlinking: true);
                    ClearLink();
                }
                else
                {
                    UpdateStandVisualsFromActiveRow();
                }
            }
        }

        /// <summary>
        /// Lists every row that has an item in its first six columns, across linked chests in list
        /// order. Columns past the sixth are ignored, and narrower chests are scanned to their
        /// width.
        /// </summary>
        public List<SetRef> GetAllPopulatedSets()
        {
            List<SetRef> validSets = new List<SetRef>();
            List<Container> chests = GetLinkedChests();
            // Counted 1-based and advanced for every row, populated or not: if chest 0 has 4 rows
            // and chest 1 has items in row 2, that set gets number 4 + 3 = 7.
            int globalSetNumber = 1;

            for (int c = 0; c < chests.Count; c++)
            {
                Container chest = chests[c];
                if (chest == null) continue;

                Inventory inv = chest.GetInventory();
                if (inv == null) continue;

                int chestHeight = inv.GetHeight();
                int chestWidth = inv.GetWidth();
                int columnsToScan = Math.Min(chestWidth, 6);

                for (int row = 0; row < chestHeight; row++)
                {
                    // Check if row has at least one item in slots 0 through 5
                    bool populated = false;
                    for (int col = 0; col < columnsToScan; col++)
                    {
                        if (inv.GetItemAt(col, row) != null)
                        {
                            populated = true;
                            break;
                        }
                    }

                    if (populated)
                    {
                        validSets.Add(new SetRef
                        {
                            Chest = chest,
                            ChestIndex = c,
                            ChestRow = row,
                            GlobalSetNumber = globalSetNumber
                        });
                    }
                    globalSetNumber++;
                }
            }

            return validSets;
        }

        /// <summary>
        /// Same populated-row rule as GetAllPopulatedSets, applied to one inventory; returns row
        /// indices in ascending order and an empty list for a null inventory.
        /// </summary>
        public List<int> GetPopulatedRows(Inventory chestInventory)
        {
            List<int> validRows = new List<int>();
            if (chestInventory == null) return validRows;

            int chestHeight = chestInventory.GetHeight();
            int chestWidth = chestInventory.GetWidth();
            int columnsToScan = Math.Min(chestWidth, 6);

            for (int row = 0; row < chestHeight; row++)
            {
                // Scan slots 0 through 5 in this row
                bool populated = false;
                for (int col = 0; col < columnsToScan; col++)
                {
                    if (chestInventory.GetItemAt(col, row) != null)
                    {
                        populated = true;
                        break;
                    }
                }

                if (populated)
                {
                    validRows.Add(row);
                }
            }
            return validRows;
        }

        /// <summary>
        /// One rotation step: does nothing while any linked chest is open or no row is populated.
        /// It then randomises pose and stance if configured and renders according to the rotation
        /// mode.
        /// </summary>
        private void TryRotateSet()
        {
            List<Container> chests = GetLinkedChests();
            if (chests.Count == 0) return;

            for (int i = 0; i < chests.Count; i++)
            {
                if (chests[i] != null && chests[i].IsInUse()) return;
            }

            ZNetView zn = m_stand.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;

            if (!zn.IsOwner())
            {
                zn.ClaimOwnership();
            }

            List<SetRef> validSets = GetAllPopulatedSets();
            if (validSets.Count == 0) return;

            // The stance flag is written before rendering, so ApplyWeaponStance in the render
            // below reads the new value.
            if (ArmorGalleryPlugin.configRandomizePoseOnCycle.Value)
            {
                SetRandomPose();
            }

            if (ArmorGalleryPlugin.configRandomizeStanceOnCycle.Value)
            {
                SetRandomWeaponsEquipped();
            }

            RotationMode mode = ArmorGalleryPlugin.configRotationMode.Value;
            if (mode == RotationMode.Chaos)
            {
                UpdateStandVisualsChaos();
            }
            else if (mode == RotationMode.RandomRow)
            {
                // Random mode can pick the current set again.
                m_activeSetIndex = UnityEngine.Random.Range(0, validSets.Count);
                SetRef active = validSets[m_activeSetIndex];
                UpdateStandVisuals(active.Chest, active.ChestRow, active.GlobalSetNumber);
            }
            else // Any other mode steps to the next populated row
            {
                // Sequential step with wrap-around: with 3 sets and index 2 the next is 0; an
                // index left beyond a shrunken list is wrapped back by the modulo.
                m_activeSetIndex = (m_activeSetIndex + 1) % validSets.Count;
                SetRef active = validSets[m_activeSetIndex];
                UpdateStandVisuals(active.Chest, active.ChestRow, active.GlobalSetNumber);
            }
        }

        /// <summary>
        /// Finds the first row with no item in any column, searching chests in link order and rows
        /// top-down. This is stricter than the populated test, which looks at six columns only.
        /// Returns false with a null chest and row -1 when every row holds something.
        /// </summary>
        public bool FindFirstEmptyChestRow(out Container targetChest, out int targetRow)
        {
            targetChest = null;
            targetRow = -1;

            List<Container> chests = GetLinkedChests();
            for (int c = 0; c < chests.Count; c++)
            {
                Container chest = chests[c];
                if (chest == null) continue;

                Inventory inv = chest.GetInventory();
                if (inv == null) continue;

                int chestHeight = inv.GetHeight();
                int chestWidth = inv.GetWidth();

                for (int row = 0; row < chestHeight; row++)
                {
                    bool isEmpty = true;
                    for (int col = 0; col < chestWidth; col++)
                    {
                        if (inv.GetItemAt(col, row) != null)
                        {
                            isEmpty = false;
                            break;
                        }
                    }

                    if (isEmpty)
                    {
                        targetChest = chest;
                        targetRow = row;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Empties all stand slots in the ZDO, the slot caches, VisEquipment and every client's
        /// view through RPC_SetVisualItem, and zeroes the equipment keys. The item keys get
        /// AG_LOCKED_HASH, or 0 when unlinking so the stand goes back to its normal empty state.
        /// </summary>
        public void ClearStandItemsAndVisuals(bool unlinking = false)
        {
            if (m_stand == null) return;
            ZNetView zn = m_stand.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;

            if (!zn.IsOwner())
            {
                zn.ClaimOwnership();
            }

            int[] itemHashes = GetItemKeyHashes();
            int[] variantHashes = GetVariantKeyHashes();
            int fillHash = unlinking ? 0 : AG_LOCKED_HASH;

            for (int i = 0; i < m_stand.m_slots.Count; i++)
            {
                if (itemHashes != null && i < itemHashes.Length)
                {
                    zn.GetZDO().Set(itemHashes[i], fillHash);
                }
                if (variantHashes != null && i < variantHashes.Length)
                {
                    zn.GetZDO().Set(variantHashes[i], 0);
                }

                zn.GetZDO().Set(ZDOVars.s_item + i, "");

                if (i < m_stand.m_slots.Count && m_stand.m_slots[i] != null)
                {
                    m_stand.m_slots[i].m_visualHash = 0;
                    m_stand.m_slots[i].m_visualVariant = -1;
                }

                if (m_stand.m_visEquipment != null && i < m_stand.m_slots.Count && m_stand.m_slots[i] != null)
                {
                    m_stand.m_visEquipment.SetItem(m_stand.m_slots[i].m_slot, 0, 0, 0);
                }

                // Sent per slot so other clients also blank their copy of the stand.
                zn.InvokeRPC(0L, "RPC_SetVisualItem", new object[] { i, 0, 0 });
            }

            // These keys are the ones ApplyWeaponStance writes; zeroing them removes any gear
            // drawn from them.
            zn.GetZDO().Set(ZDOVars.s_helmetItem, 0);
            zn.GetZDO().Set(ZDOVars.s_chestItem, 0);
            zn.GetZDO().Set(ZDOVars.s_legItem, 0);
            zn.GetZDO().Set(ZDOVars.s_shoulderItem, 0);
            zn.GetZDO().Set(ZDOVars.s_shoulderItemVariant, 0);
            zn.GetZDO().Set(ZDOVars.s_rightItem, 0);
            zn.GetZDO().Set(ZDOVars.s_rightBackItem, 0);
            zn.GetZDO().Set(ZDOVars.s_leftItem, 0);
            zn.GetZDO().Set(ZDOVars.s_leftBackItem, 0);
            zn.GetZDO().Set(ZDOVars.s_utilityItem, 0);

            if (m_stand.m_visEquipment != null)
            {
                foreach (FieldInfo field in s_currentHashFields)
                {
                    if (field != null)
                    {
                        // -1 makes VisEquipment see every slot as changed, so the CustomUpdate
                        // below redraws the now-empty slots.
                        field.SetValue(m_stand.m_visEquipment, -1);
                    }
                }
                m_stand.m_visEquipment.CustomUpdate(0f, 0f);
            }
        }

        /// <summary>
        /// Forgets all links in memory and in the ZDO, clears rotation, lock and edit flags, and
        /// restarts the stand's own refresh.
        /// </summary>
        public void ClearLink()
        {
            StopConnectionEffects();
            m_linkedChests.Clear();
            m_linkedChestZDOIDs.Clear();
            m_initialVisualsLoaded = false;

            ZNetView znView = m_stand.GetComponent<ZNetView>();
            if (znView != null && znView.IsValid())
            {
                // Old entries are blanked before LinkedChestCount is set to 0, since the count is
                // what bounds this loop.
                int oldCount = znView.GetZDO().GetInt("LinkedChestCount", 0);
                for (int i = 0; i < oldCount; i++)
                {
                    znView.GetZDO().Set("LinkedChest_" + i, ZDOID.None);
                    znView.GetZDO().Set("LinkedChestPos_" + i, Vector3.zero);
                }

                znView.GetZDO().Set("RotationEnabled", false);
                znView.GetZDO().Set("AG_Locked", false);
                znView.GetZDO().Set("LinkedChestID", ZDOID.None);
                znView.GetZDO().Set("LinkedChestCount", 0);
                znView.GetZDO().Set("InLinkMode", false);
                znView.GetZDO().Set("LinkUser", "");
                znView.GetZDO().Set("LinkUserID", 0L);
            }

            if (m_stand != null)
            {
                // Undoes the CancelInvoke made when rotation took over: first refresh after 1 s,
                // then every 4 s.
                m_stand.InvokeRepeating("UpdateVisual", 1f, 4f);
            }
        }

        /// <summary>
        /// Takes the beam prefab from the first station extension prefab that has one, and caches
        /// it for all stands. Returns null while the scene is not ready, and a later call tries
        /// again.
        /// </summary>
        public static GameObject GetConnectionPrefab()
        {
            if (s_connectionPrefab != null) return s_connectionPrefab;
            if (ZNetScene.instance != null)
            {
                string[] extNames = new[] { "piece_workbench_ext1", "piece_workbench_ext2", "piece_workbench_ext3", "piece_workbench_ext4", "piece_forge_ext1", "piece_forge_ext2", "piece_forge_ext3" };
                foreach (string extName in extNames)
                {
                    GameObject go = ZNetScene.instance.GetPrefab(extName);
                    if (go != null)
                    {
                        StationExtension ext = go.GetComponent<StationExtension>();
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

        /// <summary>
        /// Keeps one beam per linked chest, from 0.4 m above each chest to 0.9 m above the stand.
        /// With no linked chests it removes all beams.
        /// </summary>
        public void UpdateConnectionEffectsContinuous()
        {
            if (m_stand == null) return;

            List<Container> targetChests = GetLinkedChests();
            if (targetChests.Count == 0)
            {
                StopConnectionEffects();
                return;
            }

            GameObject prefab = GetConnectionPrefab();
            if (prefab == null) return;

            Vector3 standPos = m_stand.transform.position + Vector3.up * 0.9f;

            // Grows or shrinks the pool to the chest count, removing from the end.
            while (m_connectionInstances.Count < targetChests.Count)
            {
                GameObject instance = UnityEngine.Object.Instantiate(prefab, standPos, Quaternion.identity);
                m_connectionInstances.Add(instance);
            }

            while (m_connectionInstances.Count > targetChests.Count)
            {
                int last = m_connectionInstances.Count - 1;
                if (m_connectionInstances[last] != null)
                {
                    UnityEngine.Object.Destroy(m_connectionInstances[last]);
                }
                m_connectionInstances.RemoveAt(last);
            }

            for (int i = 0; i < targetChests.Count; i++)
            {
                Container chest = targetChests[i];
                GameObject instance = m_connectionInstances[i];
                if (chest != null && instance != null)
                {
                    Vector3 chestPos = chest.transform.position + Vector3.up * 0.4f;
                    Vector3 dir = standPos - chestPos;
                    instance.transform.position = chestPos;
                    instance.transform.rotation = Quaternion.LookRotation(dir.normalized);
                    // Placed at the chest, turned to face the stand and stretched along z by the
                    // distance: a stand point at (0, 0.9, 0) and a chest point at (3, 0.4, 4) give
                    // dir (-3, 0.5, -4) and a z scale of about 5.02.
                    instance.transform.localScale = new Vector3(1f, 1f, dir.magnitude);
                }
            }
        }

        /// <summary>
        /// Draws beams once and schedules their removal; calling again cancels the pending stop, so
        /// the beams stay up for the full duration from the latest call.
        /// </summary>
        public void ShowConnectionEffects(float duration = 4.0f)
        {
            UpdateConnectionEffectsContinuous();
            CancelInvoke("StopConnectionEffects");
            Invoke("StopConnectionEffects", duration);
        }

        public void StopConnectionEffects()
        {
            for (int i = 0; i < m_connectionInstances.Count; i++)
            {
                if (m_connectionInstances[i] != null)
                {
                    UnityEngine.Object.Destroy(m_connectionInstances[i]);
                }
            }
            m_connectionInstances.Clear();
        }

        /// <summary>
        /// Beams are separate scene objects, so they are removed whenever this component stops
        /// running.
        /// </summary>
        private void OnDisable()
        {
            StopConnectionEffects();
        }

        /// <summary>
        /// Also leaves link mode if this stand was being linked, so the static pointer never refers
        /// to a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            StopConnectionEffects();
            s_allRotators.Remove(this);
            if (s_activeLinkingStand == this)
            {
                s_activeLinkingStand = null;

                // Clear the shared link-mode flags so other players see the exit
                if (m_stand != null)
                {
                    ZNetView znView = m_stand.GetComponent<ZNetView>();
                    if (znView != null && znView.IsValid())
                    {
                        // Clears the shared flags so other clients stop drawing beams and no
                        // longer see the stand as being edited.
                        znView.GetZDO().Set("InLinkMode", false);
                        znView.GetZDO().Set("LinkUser", "");
                        znView.GetZDO().Set("LinkUserID", 0L);
                    }
                }
            }
        }

        /// <summary>
        /// Prefab name for an item: its drop prefab's name when set. Otherwise it is the first
        /// ObjectDB item whose shared display name matches, found by a linear scan, or "" for null
        /// or when nothing matches.
        /// </summary>
        private static string GetItemPrefabName(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            if (ObjectDB.instance != null)
            {
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    if (go != null)
                    {
                        ItemDrop drop = go.GetComponent<ItemDrop>();
                        if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name)
                        {
                            return go.name;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Finds the stand slot index showing a given slot: an exact match, or for a hand slot also
        /// the back slot on the same side. The first match in the stand's slot order wins, so with
        /// slots [BackLeft, HandLeft] HandLeft maps to 0. Returns -1 when the stand has none.
        /// </summary>
        private static int GetStandSlotIndexForVisSlot(ArmorStand stand, VisSlot targetSlot)
        {
            if (stand == null || stand.m_slots == null) return -1;
            for (int i = 0; i < stand.m_slots.Count; i++)
            {
                if (stand.m_slots[i] != null)
                {
                    VisSlot standSlot = stand.m_slots[i].m_slot;
                    if (standSlot == targetSlot) return i;
                    if (targetSlot == VisSlot.HandLeft && (standSlot == VisSlot.HandLeft || standSlot == VisSlot.BackLeft)) return i;
                    if (targetSlot == VisSlot.HandRight && (standSlot == VisSlot.HandRight || standSlot == VisSlot.BackRight)) return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Renders whatever m_activeSetIndex selects, or a fresh random mix in Chaos mode. With no
        /// populated rows it renders row 0 of the primary chest, which blanks the stand unless that
        /// row has items past the sixth column.
        /// </summary>
        public void UpdateStandVisualsFromActiveRow()
        {
            List<SetRef> validSets = GetAllPopulatedSets();
            if (validSets.Count == 0)
            {
                Container primaryChest = GetPrimaryChest();
                if (primaryChest != null)
                {
                    UpdateStandVisuals(primaryChest, 0, 1);
                }
            }
            else
            {
                // The set list may have shrunk since the index was chosen; falling back to 0 keeps
                // the lookup in range.
                if (m_activeSetIndex >= validSets.Count)
                {
                    m_activeSetIndex = 0;
                }

                // In Chaos mode, pick random items instead of a single row
                if (ArmorGalleryPlugin.configRotationMode.Value == RotationMode.Chaos)
                {
                    UpdateStandVisualsChaos();
                }
                else
                {
                    SetRef active = validSets[m_activeSetIndex];
                    UpdateStandVisuals(active.Chest, active.ChestRow, active.GlobalSetNumber);
                }
            }
        }

        /// <summary>
        /// Renders one chest row onto the stand. It records the row and set number in the ZDO and
        /// clears the slot caches, then picks one item per slot from the row. For each slot it
        /// writes the marker key and variant, the slot cache, VisEquipment and RPC_SetVisualItem,
        /// applies the weapon stance and redraws.
        /// </summary>
        public void UpdateStandVisuals(Container chest, int row, int globalSetNumber)
        {
            // Returns while another render is writing, so overlapping calls cannot interleave
            // writes to the slots.
            if (m_isSyncing || chest == null || m_stand == null) return;

            ZNetView znView = m_stand.GetComponent<ZNetView>();
            if (znView == null || !znView.IsValid()) return;

            if (!znView.IsOwner())
            {
                znView.ClaimOwnership();
            }

            Inventory inv = chest.GetInventory();
            if (inv == null) return;

            int[] itemHashes = GetItemKeyHashes();
            int[] variantHashes = GetVariantKeyHashes();
            // Without the item key table nothing can be written, so the stand keeps its current
            // look.
            if (itemHashes == null) return;

            m_isSyncing = true;

            // Stored so the row on show and its set number can be read from the ZDO.
            znView.GetZDO().Set("ActiveSetRow", row);
            znView.GetZDO().Set("ActiveGlobalSet", globalSetNumber);

            // Clear vanilla slot caches
            for (int i = 0; i < m_stand.m_slots.Count; i++)
            {
                if (m_stand.m_slots[i] != null)
                {
                    m_stand.m_slots[i].m_visualHash = 0;
                    m_stand.m_slots[i].m_visualVariant = -1;
                }
            }

            if (m_stand.m_visEquipment != null)
            {
                for (int f = 0; f < s_currentHashFields.Length; f++)
                {
                    if (s_currentHashFields[f] != null)
                    {
                        s_currentHashFields[f].SetValue(m_stand.m_visEquipment, -1);
                    }
                }
            }

            ItemDrop.ItemData helmetItem = null;
            ItemDrop.ItemData bodyItem = null;
            ItemDrop.ItemData legItem = null;
            ItemDrop.ItemData shieldItem = null;
            ItemDrop.ItemData weaponItem = null;
            ItemDrop.ItemData cloakItem = null;

            ItemDrop.ItemData item0 = inv.GetItemAt(0, row);
            ItemDrop.ItemData item1 = inv.GetItemAt(1, row);
            ItemDrop.ItemData item2 = inv.GetItemAt(2, row);
            ItemDrop.ItemData item3 = inv.GetItemAt(3, row);
            ItemDrop.ItemData item4 = inv.GetItemAt(4, row);
            ItemDrop.ItemData item5 = inv.GetItemAt(5, row);

            // First pass prefers each column's own slot when the item there has the right type;
            // the weapon column is checked with IsItemValidForSlot for slot 4 instead of a type.
            if (item0 != null && item0.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet) helmetItem = item0;
            if (item1 != null && item1.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) bodyItem = item1;
            if (item2 != null && item2.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs) legItem = item2;
            if (item3 != null && item3.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) shieldItem = item3;
            if (item4 != null && InventoryGrid_DropItem_Patch.IsItemValidForSlot(4, item4, null, -1)) weaponItem = item4;
            if (item5 != null && item5.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) cloakItem = item5;

            int width = inv.GetWidth();
            // Second pass fills still-empty slots from anywhere in the row, left to right. For a
            // row [chest piece, helmet, ...], the first pass takes neither, then column 0 fills
            // the body and column 1 the helmet. The else-if chain lets each item fill one slot at
            // most.
            for (int c = 0; c < width; c++)
            {
                ItemDrop.ItemData check = inv.GetItemAt(c, row);
                if (check == null) continue;
                ItemDrop.ItemData.ItemType t = check.m_shared.m_itemType;

                if (helmetItem == null && t == ItemDrop.ItemData.ItemType.Helmet) helmetItem = check;
                else if (bodyItem == null && t == ItemDrop.ItemData.ItemType.Chest) bodyItem = check;
                else if (legItem == null && t == ItemDrop.ItemData.ItemType.Legs) legItem = check;
                else if (shieldItem == null && t == ItemDrop.ItemData.ItemType.Shield) shieldItem = check;
                else if (weaponItem == null && InventoryGrid_DropItem_Patch.IsItemValidForSlot(4, check, null, -1)) weaponItem = check;
                else if (cloakItem == null && t == ItemDrop.ItemData.ItemType.Shoulder) cloakItem = check;
            }

            ItemDrop.ItemData[] targetItems = new ItemDrop.ItemData[] {
                helmetItem, bodyItem, legItem, shieldItem, weaponItem, cloakItem
            };

            for (int idx = 0; idx < UI_COLUMN_SLOTS.Length; idx++)
            {
                VisSlot vSlot = UI_COLUMN_SLOTS[idx];
                int standSlotIndex = GetStandSlotIndexForVisSlot(m_stand, vSlot);
                ItemDrop.ItemData targetItem = targetItems[idx];

                string itemName = GetItemPrefabName(targetItem);
                int variant = targetItem != null ? targetItem.m_variant : 0;
                // Final check with the row's context; an item failing it is written as hash 0 and
                // variant 0, which empties that slot.
                bool isValid = targetItem != null && InventoryGrid_DropItem_Patch.IsItemValidForSlot(idx, targetItem, inv, row);

                // Slots are identified by the stable hash of the item's prefab name; an item with
                // no resolvable prefab name also renders as empty.
                int resultHash = isValid && !string.IsNullOrEmpty(itemName) ? itemName.GetStableHashCode() : 0;
                int resultVariant = isValid ? variant : 0;

                if (standSlotIndex >= 0 && standSlotIndex < itemHashes.Length)
                {
                    // The item key always receives the marker, never the real item; what is shown
                    // comes from the slot cache, VisEquipment and the RPC.
                    znView.GetZDO().Set(itemHashes[standSlotIndex], AG_LOCKED_HASH);
                    if (variantHashes != null && standSlotIndex < variantHashes.Length)
                    {
                        znView.GetZDO().Set(variantHashes[standSlotIndex], resultVariant);
                    }

                    if (standSlotIndex < m_stand.m_slots.Count && m_stand.m_slots[standSlotIndex] != null)
                    {
                        m_stand.m_slots[standSlotIndex].m_visualHash = resultHash;
                        m_stand.m_slots[standSlotIndex].m_visualVariant = resultVariant;
                    }

                    if (m_stand.m_visEquipment != null)
                    {
                        // Quality defaults to 1 when the slot is empty.
                        m_stand.m_visEquipment.SetItem(vSlot, resultHash, resultVariant, targetItem != null ? targetItem.m_quality : 1);
                    }

                    znView.InvokeRPC(0L, "RPC_SetVisualItem", new object[] { standSlotIndex, resultHash, resultVariant });
                }
            }

            // Runs after the slot loop and writes the hand and back keys that decide whether
            // weapon and shield are held or stowed.
            ApplyWeaponStance(weaponItem, shieldItem);

            if (m_stand.m_visEquipment != null)
            {
                m_stand.m_visEquipment.CustomUpdate(0f, 0f);
            }

            m_isSyncing = false;
        }

        /// <summary>
        /// Chaos render: each of the six slots independently takes a random valid item from any row
        /// of any linked chest, then the slot writes match UpdateStandVisuals. Nothing is rendered
        /// when no chest is linked, and no row or set number is recorded.
        /// </summary>
        public void UpdateStandVisualsChaos()
        {
            if (m_isSyncing || m_stand == null) return;

            List<Container> targetChests = GetLinkedChests();
            if (targetChests.Count == 0) return;

            ZNetView znView = m_stand.GetComponent<ZNetView>();
            if (znView == null || !znView.IsValid()) return;

            if (!znView.IsOwner())
            {
                znView.ClaimOwnership();
            }

            int[] itemHashes = GetItemKeyHashes();
            int[] variantHashes = GetVariantKeyHashes();
            if (itemHashes == null) return;

            m_isSyncing = true;

            for (int i = 0; i < m_stand.m_slots.Count; i++)
            {
                if (m_stand.m_slots[i] != null)
                {
                    m_stand.m_slots[i].m_visualHash = 0;
                    m_stand.m_slots[i].m_visualVariant = -1;
                }
            }

            if (m_stand.m_visEquipment != null)
            {
                for (int f = 0; f < s_currentHashFields.Length; f++)
                {
                    if (s_currentHashFields[f] != null)
                    {
                        s_currentHashFields[f].SetValue(m_stand.m_visEquipment, -1);
                    }
                }
            }

            // Each call rescans every linked chest, so one render scans them all six times.
            ItemDrop.ItemData helmetItem = GetRandomItemInColumnAcrossChests(0);
            ItemDrop.ItemData bodyItem = GetRandomItemInColumnAcrossChests(1);
            ItemDrop.ItemData legItem = GetRandomItemInColumnAcrossChests(2);
            ItemDrop.ItemData shieldItem = GetRandomItemInColumnAcrossChests(3);
            ItemDrop.ItemData weaponItem = GetRandomItemInColumnAcrossChests(4);
            ItemDrop.ItemData cloakItem = GetRandomItemInColumnAcrossChests(5);

            ItemDrop.ItemData[] targetItems = new ItemDrop.ItemData[] {
                helmetItem, bodyItem, legItem, shieldItem, weaponItem, cloakItem
            };

            for (int idx = 0; idx < UI_COLUMN_SLOTS.Length; idx++)
            {
                VisSlot vSlot = UI_COLUMN_SLOTS[idx];
                int standSlotIndex = GetStandSlotIndexForVisSlot(m_stand, vSlot);
                ItemDrop.ItemData targetItem = targetItems[idx];

                string itemName = GetItemPrefabName(targetItem);
                int variant = targetItem != null ? targetItem.m_variant : 0;
                // Checked again without row context, so an item passing the per-row check while
                // gathering can still be rejected here and render as empty.
                bool isValid = targetItem != null && InventoryGrid_DropItem_Patch.IsItemValidForSlot(idx, targetItem, null, -1);

                int resultHash = isValid && !string.IsNullOrEmpty(itemName) ? itemName.GetStableHashCode() : 0;
                int resultVariant = isValid ? variant : 0;

                if (standSlotIndex >= 0 && standSlotIndex < itemHashes.Length)
                {
                    znView.GetZDO().Set(itemHashes[standSlotIndex], AG_LOCKED_HASH);
                    if (variantHashes != null && standSlotIndex < variantHashes.Length)
                    {
                        znView.GetZDO().Set(variantHashes[standSlotIndex], resultVariant);
                    }

                    if (standSlotIndex < m_stand.m_slots.Count && m_stand.m_slots[standSlotIndex] != null)
                    {
                        m_stand.m_slots[standSlotIndex].m_visualHash = resultHash;
                        m_stand.m_slots[standSlotIndex].m_visualVariant = resultVariant;
                    }

                    if (m_stand.m_visEquipment != null)
                    {
                        m_stand.m_visEquipment.SetItem(vSlot, resultHash, resultVariant, targetItem != null ? targetItem.m_quality : 1);
                    }

                    znView.InvokeRPC(0L, "RPC_SetVisualItem", new object[] { standSlotIndex, resultHash, resultVariant });
                }
            }

            ApplyWeaponStance(weaponItem, shieldItem);

            if (m_stand.m_visEquipment != null)
            {
                m_stand.m_visEquipment.CustomUpdate(0f, 0f);
            }

            m_isSyncing = false;
        }

        /// <summary>
        /// Writes the hand and back keys from the stand's WeaponsEquipped flag. When equipped, a
        /// one-handed weapon goes in the right hand with the shield in the left hand; a two-handed
        /// weapon goes in the right hand with the shield on the left back. When not equipped, both
        /// hands are cleared and weapon and shield go on the back. Only ZDO keys are written here.
        /// </summary>
        private void ApplyWeaponStance(ItemDrop.ItemData weaponItem, ItemDrop.ItemData shieldItem)
        {
            ZNetView zn = m_stand.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return;

            bool weaponsEquipped = GetWeaponsEquipped();
            // Two-handedness is decided by InventoryGrid_DropItem_Patch; no weapon counts as
            // one-handed.
            bool isTwoHanded = weaponItem != null && InventoryGrid_DropItem_Patch.IsTwoHandedWeapon(weaponItem);

            string weaponName = GetItemPrefabName(weaponItem);
            string shieldName = GetItemPrefabName(shieldItem);

            if (weaponsEquipped)
            {
                // Store weapon physically on front hand(s), ensure back slots are clear
                zn.GetZDO().Set(ZDOVars.s_rightItem, !string.IsNullOrEmpty(weaponName) ? StringExtensionMethods.GetStableHashCode(weaponName) : 0);
                zn.GetZDO().Set(ZDOVars.s_rightBackItem, 0);

                if (isTwoHanded)
                {
                    // Two-handed weapon occupies the front hand; shield goes on the back
                    zn.GetZDO().Set(ZDOVars.s_leftBackItem, !string.IsNullOrEmpty(shieldName) ? StringExtensionMethods.GetStableHashCode(shieldName) : 0);
                    zn.GetZDO().Set(ZDOVars.s_leftItem, 0);
                }
                else
                {
                    // One-handed weapon in right hand; store shield normally in front left hand
                    zn.GetZDO().Set(ZDOVars.s_leftItem, !string.IsNullOrEmpty(shieldName) ? StringExtensionMethods.GetStableHashCode(shieldName) : 0);
                    zn.GetZDO().Set(ZDOVars.s_leftBackItem, 0);
                }
            }
            else
            {
                // Prime back mounting points, ensure front hands are clear
                zn.GetZDO().Set(ZDOVars.s_rightItem, 0);
                zn.GetZDO().Set(ZDOVars.s_leftItem, 0);

                // Both weapon and shield safely occupy back rack positions without clipping/double-holding!
                zn.GetZDO().Set(ZDOVars.s_rightBackItem, !string.IsNullOrEmpty(weaponName) ? StringExtensionMethods.GetStableHashCode(weaponName) : 0);
                zn.GetZDO().Set(ZDOVars.s_leftBackItem, !string.IsNullOrEmpty(shieldName) ? StringExtensionMethods.GetStableHashCode(shieldName) : 0);
            }
        }

        /// <summary>
        /// Gathers every item from every cell of every linked chest that is valid for slot col in
        /// its own row, then picks one uniformly. Each qualifying item is equally likely, so 3
        /// eligible helmets give each a 1 in 3 chance. Returns null when none qualify.
        /// </summary>
        private ItemDrop.ItemData GetRandomItemInColumnAcrossChests(int col)
        {
            List<ItemDrop.ItemData> candidates = new List<ItemDrop.ItemData>();

            List<Container> chests = GetLinkedChests();
            for (int c = 0; c < chests.Count; c++)
            {
                Container chest = chests[c];
                if (chest == null) continue;

                Inventory inv = chest.GetInventory();
                if (inv == null) continue;

                int height = inv.GetHeight();
                int width = inv.GetWidth();

                for (int r = 0; r < height; r++)
                {
                    for (int cc = 0; cc < width; cc++)
                    {
                        ItemDrop.ItemData check = inv.GetItemAt(cc, r);
                        if (check != null && InventoryGrid_DropItem_Patch.IsItemValidForSlot(col, check, inv, r))
                        {
                            candidates.Add(check);
                        }
                    }
                }
            }

            if (candidates.Count == 0) return null;
            return candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        /// <summary>
        /// Moves gear hanging on the stand into the first fully empty row of the linked chests,
        /// placing each item in the column of its slot so a later render finds it there. Each moved
        /// slot's stand keys are then cleared. Returns true when nothing needed moving or after
        /// moving, and false when there is no chest, the key table is not found, every row is
        /// occupied, or an item had no cell in the chest and stayed on the stand.
        /// </summary>
        private bool SaveStandItemsToChest()
        {
            List<Container> chests = GetLinkedChests();
            if (chests.Count == 0) return false;

            ZNetView zn = m_stand.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return false;

            int[] itemHashes = GetItemKeyHashes();
            int[] variantHashes = GetVariantKeyHashes();
            if (itemHashes == null) return false;

            bool hasItem = false;
            // This check covers every stand slot with a key, while the move loop below only
            // handles the six mapped slots.
            for (int i = 0; i < m_stand.m_slots.Count; i++)
            {
                if (itemHashes != null && i < itemHashes.Length)
                {
                    int vanillaHash = zn.GetZDO().GetInt(itemHashes[i], 0);
                    string legacyName = vanillaHash == 0 ? zn.GetZDO().GetString(itemHashes[i], "") : null;

                    if ((vanillaHash != 0 && vanillaHash != AG_LOCKED_HASH) || (!string.IsNullOrEmpty(legacyName) && legacyName != "AG_LOCKED"))
                    {
                        hasItem = true;
                        break;
                    }
                }
            }

            if (!hasItem)
            {
                // Nothing to move: the rotation restarts from the first set.
                m_activeSetIndex = 0;
                return true;
            }

            if (!FindFirstEmptyChestRow(out Container targetChest, out int targetRow))
            {
                UnityEngine.Debug.Log("[ArmorGallery] All linked chests are full — cannot save stand items.");
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Armor Gallery: All linked chests are full!");
                }
                return false;
            }

            ZNetView chestZn = targetChest.GetComponent<ZNetView>();
            // Ownership of the chest is taken before its inventory is changed.
            if (chestZn != null && chestZn.IsValid() && !chestZn.IsOwner())
            {
                chestZn.ClaimOwnership();
            }

            Inventory inv = targetChest.GetInventory();
            if (inv == null) return false;

            // Keeps renders from running while the stand keys and the chest are half updated.
            m_isSyncing = true;
            bool changed = false;
            bool leftOnStand = false;

            for (int i = 0; i < UI_COLUMN_SLOTS.Length; i++)
            {
                VisSlot vSlot = UI_COLUMN_SLOTS[i];
                int standSlotIndex = GetStandSlotIndexForVisSlot(m_stand, vSlot);

                if (standSlotIndex < 0 || standSlotIndex >= itemHashes.Length) continue;

                int vanillaHash = zn.GetZDO().GetInt(itemHashes[standSlotIndex], 0);
                string legacyName = vanillaHash == 0 ? zn.GetZDO().GetString(itemHashes[standSlotIndex], "") : null;

                // Skips slots holding only the marker, 0 or an empty string, which are not real
                // items.
                if ((vanillaHash == 0 || vanillaHash == AG_LOCKED_HASH) && (string.IsNullOrEmpty(legacyName) || legacyName == "AG_LOCKED"))
                {
                    continue;
                }

                GameObject prefab = null;
                if (ObjectDB.instance != null)
                {
                    if (vanillaHash != 0)
                    {
                        prefab = ObjectDB.instance.GetItemPrefab(vanillaHash);
                    }
                    else if (!string.IsNullOrEmpty(legacyName))
                    {
                        prefab = ObjectDB.instance.GetItemPrefab(legacyName);
                    }
                }

                if (prefab == null) continue;

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) continue;

                // Works on a clone of the prefab's item data, then loads the stand's stored data
                // for this slot into it, so the chest gets that slot's item data and not the
                // prefab defaults.
                ItemDrop.ItemData loadedItem = drop.m_itemData.Clone();
                ItemDrop.LoadFromZDO(loadedItem, zn.GetZDO(), standSlotIndex);
                // Column i matches UI_COLUMN_SLOTS[i], so a helmet lands in column 0 and a
                // shoulder item in column 5 of the target row.
                loadedItem.m_gridPos = new Vector2i(i, targetRow);

                // A chest narrower than the column has no cell for the item, which then stays on
                // the stand.
                if (!inv.AddItem(loadedItem, new Vector2i(i, targetRow)))
                {
                    leftOnStand = true;
                    continue;
                }
                changed = true;

                // Key set to 0 after the move so the item is not still on the stand as well as in
                // the chest.
                zn.GetZDO().Set(itemHashes[standSlotIndex], 0);
                zn.GetZDO().Set(ZDOVars.s_item + standSlotIndex, "");
                if (variantHashes != null && standSlotIndex < variantHashes.Length)
                {
                    zn.GetZDO().Set(variantHashes[standSlotIndex], 0);
                }

                string savedName = !string.IsNullOrEmpty(loadedItem.m_shared.m_name) ? loadedItem.m_shared.m_name : (prefab != null ? prefab.name : "unknown");
                UnityEngine.Debug.Log(string.Format("[ArmorGallery] Saved stand item '{0}' to chest row {1}", savedName, targetRow));
            }

            m_isSyncing = false;

            // Change callback fired once after all moves, not once per item.
            if (changed && inv.m_onChanged != null)
            {
                inv.m_onChanged();
            }

            return !leftOnStand;
        }

        /// <summary>
        /// Stance flag read from the shared ZDO; false when the key is missing or the view is
        /// unavailable.
        /// </summary>
        public bool GetWeaponsEquipped()
        {
            if (m_stand == null) return false;
            ZNetView znView = m_stand.GetComponent<ZNetView>();
            return znView != null && znView.IsValid() ? znView.GetZDO().GetBool("WeaponsEquipped", false) : false;
        }

        /// <summary>
        /// Flips the stance flag and re-renders at once so the weapon moves between hand and back.
        /// </summary>
        public void ToggleWeaponsEquipped()
        {
            if (m_stand == null) return;
            ZNetView znView = m_stand.GetComponent<ZNetView>();
            if (znView != null && znView.IsValid())
            {
                if (!znView.IsOwner())
                {
                    znView.ClaimOwnership();
                }
                bool current = znView.GetZDO().GetBool("WeaponsEquipped", false);
                znView.GetZDO().Set("WeaponsEquipped", !current);
                UpdateStandVisualsFromActiveRow();
            }
        }

        /// <summary>
        /// Writes the flag without re-rendering; TryRotateSet renders right after calling it.
        /// </summary>
        public void SetWeaponsEquipped(bool equipped)
        {
            if (m_stand == null) return;
            ZNetView znView = m_stand.GetComponent<ZNetView>();
            if (znView != null && znView.IsValid())
            {
                if (!znView.IsOwner())
                {
                    znView.ClaimOwnership();
                }
                znView.GetZDO().Set("WeaponsEquipped", equipped);
            }
        }

        public void SetRandomWeaponsEquipped()
        {
            // Roughly even chance of held or stowed on each rotation.
            SetWeaponsEquipped(UnityEngine.Random.value > 0.5f);
        }
    }
}
