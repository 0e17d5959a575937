/*
 * Overlays extra controls on the container grid while a chest linked to an armor stand is open,
 * and removes them when the chest closes or changes. OnShowContainer finds the linked stand and
 * subscribes to the chest's inventory changes, then InjectUI adds the controls. Every object it
 * creates goes into uiElements, and OnHideContainer destroys them, unsubscribes and undoes layout
 * changes according to the s_gridScaled and s_viewportAdjusted flags. SwitchToContainer pages
 * between linked chests by retargeting the open InventoryGui and rebuilding the overlay. EquipRow
 * swaps one chest row with the player's equipped gear, and the inventory-change handler refreshes
 * the stand and the misplaced-item highlights.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ArmorGallery
{
    /// <summary>
    /// All state lives in static fields, so only one chest overlay can exist at a time; the next
    /// OnShowContainer always tears down the previous one first.
    /// </summary>
    public static class ArmorGalleryUI
    {
        /// <summary>
        /// Set together with activeContainer in OnShowContainer and cleared in OnHideContainer; a
        /// null value makes the change handler and UpdateMisplacedSlotHighlights do nothing.
        /// </summary>
        public static ArmorStand activeStand = null;
        /// <summary>
        /// Owns every GameObject this class adds to the UI, including highlight glows and badges,
        /// so that one ClearUIElements call can destroy them all.
        /// </summary>
        public static List<GameObject> uiElements = new List<GameObject>();

        // Container Grid Access
        public static FieldInfo currentContainerField = typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// InventoryGrid of the open container, read again on every call because the game rebuilds
        /// its elements when the container changes.
        /// </summary>
        public static FieldInfo containerGridField = typeof(InventoryGui).GetField("m_containerGrid", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Set to true before UpdateContainer is invoked on a newly swapped-in chest.
        /// </summary>
        private static FieldInfo firstContainerUpdateField = typeof(InventoryGui).GetField("m_firstContainerUpdate", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Width and height are read as ints and drive all slot index math below, where slot (col,
        /// row) is element row * w + col.
        /// </summary>
        private static FieldInfo gridWidthField = typeof(InventoryGrid).GetField("m_width", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo gridHeightField = typeof(InventoryGrid).GetField("m_height", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo elementsField = typeof(InventoryGrid).GetField("m_elements", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Looked up lazily from the first grid element whose type is neither Component nor
        /// GameObject, then reused for all later elements.
        /// </summary>
        private static FieldInfo elementGoField = null;

        /// <summary>
        /// The inventory whose m_onChanged currently carries OnInventoryChanged; OnHideContainer
        /// unsubscribes through this field, so it must hold the same container that was subscribed.
        /// </summary>
        public static Container activeContainer = null;
        
        /// <summary>
        /// Record which layout changes are in effect, so OnHideContainer only resets the transforms
        /// that were actually changed.
        /// </summary>
        private static bool s_gridScaled = false;
        private static bool s_viewportAdjusted = false;
        private static Vector2 s_originalGridPos = Vector2.zero;

        // Reflected methods
        private static MethodInfo updateContainerMethod = typeof(InventoryGui).GetMethod("UpdateContainer", BindingFlags.NonPublic | BindingFlags.Instance);

        // Humanoid hand-item fields used to find the player's equipped weapon and shield
        private static FieldInfo rightItemField = typeof(Humanoid).GetField("m_rightItem", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo leftItemField = typeof(Humanoid).GetField("m_leftItem", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Pages the open container panel to another chest unless another player has it open. The
        /// steps run in order: release the old chest, take network ownership of the new one, mark
        /// it in use, retarget the gui's current-container field and force a grid rebuild. The
        /// overlay is rebuilt only after that, because InjectUI reads the grid size of the new
        /// chest.
        /// </summary>
        public static void SwitchToContainer(InventoryGui gui, Container targetChest)
        {
            if (gui == null || targetChest == null) return;

            // Read through reflection because the field is private; a chest paged to itself is not
            // released and then re-marked.
            Container currentContainer = (Container)currentContainerField.GetValue(gui);

            // A chest that another player has open stays theirs, so two players never edit it at
            // once.
            if (currentContainer != targetChest && targetChest.IsInUse())
            {
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Armor Gallery: Chest is in use by another player!");
                return;
            }

            // Close current
            if (currentContainer != null && currentContainer != targetChest)
            {
                // Releasing the previous chest before claiming the next leaves no chest marked in
                // use by this player once the panel points elsewhere.
                currentContainer.SetInUse(false);
            }

            // Claim ZNetView ownership
            ZNetView nextZNet = targetChest.GetComponent<ZNetView>();
            // Ownership is claimed only for a valid ZNetView that this client does not already
            // own, so repeated paging to an owned chest sends no extra claim.
            if (nextZNet != null && nextZNet.IsValid())
            {
                if (!nextZNet.IsOwner())
                {
                    nextZNet.ClaimOwnership();
                }
            }

            // Marked in use only after ownership is requested, mirroring the release step above.
            targetChest.SetInUse(true);

            // Fool InventoryGui into fully updating
            if (firstContainerUpdateField != null)
            {
                firstContainerUpdateField.SetValue(gui, true);
            }

            // UpdateContainer reads the current-container field, so it must be set before the
            // invoke below.
            currentContainerField.SetValue(gui, targetChest);

            // UpdateContainer takes the player as its only argument; without a local player or a
            // resolved method the grid stays on the old chest, though the overlay is still
            // rebuilt.
            if (Player.m_localPlayer != null && updateContainerMethod != null)
            {
                updateContainerMethod.Invoke(gui, new object[] { Player.m_localPlayer });
            }

            // Rebuilds the overlay for the new chest; its first step tears down the old chest's
            // buttons and subscription.
            OnShowContainer(gui, targetChest);
        }

        /// <summary>
        /// Entry point when a container is shown. It always calls OnHideContainer first, then
        /// attaches the overlay only when the container resolves to a linked armor stand; any other
        /// container is left with plain UI and cleared state.
        /// </summary>
        public static void OnShowContainer(InventoryGui gui, Container container)
        {
            // Runs even when the arguments are null, so a stale overlay never outlives a container
            // change.
            OnHideContainer(gui);

            if (container == null || gui == null) return;

            activeStand = GetLinkedArmorStand(container);
            if (activeStand == null) return;

            // Assigned only after a stand is found, so OnHideContainer unsubscribes only from
            // containers that were actually subscribed.
            activeContainer = container;

            if (container.GetInventory() != null)
            {
                // OnInventoryChanged refreshes the stand visuals and highlights on every move
                // inside this chest; the matching removal is in OnHideContainer.
                container.GetInventory().m_onChanged += OnInventoryChanged;
            }

            InjectUI(gui, container);
        }

        /// <summary>
        /// Returns true only when the list is non-empty and no entry has been destroyed. Unity
        /// objects compare equal to null after destruction, so this catches an overlay that the
        /// game removed with its parent slots.
        /// </summary>
        public static bool HasValidUIElements()
        {
            if (uiElements == null || uiElements.Count == 0) return false;
            for (int i = 0; i < uiElements.Count; i++)
            {
                // One destroyed entry is enough to rebuild everything, since InjectUI clears the
                // whole list before adding again.
                if (uiElements[i] == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Destroys every tracked overlay object and empties the list. Objects already destroyed
        /// are skipped, so calling it twice in a row is harmless.
        /// </summary>
        public static void ClearUIElements()
        {
            if (uiElements == null) return;
            for (int i = 0; i < uiElements.Count; i++)
            {
                if (uiElements[i] != null)
                {
                    // Detached first: Destroy takes effect only at the end of the frame, and a
                    // highlight still under its slot would be found by name and reused by a
                    // rebuild in the same frame.
                    uiElements[i].transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(uiElements[i]);
                }
            }
            uiElements.Clear();
        }

        /// <summary>
        /// Undoes everything OnShowContainer and InjectUI did: the inventory subscription, the
        /// active stand and container, the overlay objects and both layout adjustments. The gui
        /// argument may be null, in which case the global InventoryGui instance is used.
        /// </summary>
        public static void OnHideContainer(InventoryGui gui = null)
        {
            if (activeContainer != null)
            {
                if (activeContainer.GetInventory() != null)
                {
                    activeContainer.GetInventory().m_onChanged -= OnInventoryChanged;
                }
            }

            // Cleared even when no container was active, so every later handler call sees a closed
            // gallery.
            activeContainer = null;
            activeStand = null;

            // Destroys the glow and badge objects too, because UpdateMisplacedSlotHighlights
            // registers them in the same list.
            ClearUIElements();

            InventoryGui uiInstance = gui != null ? gui : InventoryGui.instance;
            if (uiInstance != null)
            {
                // Returns the grid root to unit scale and zero position; this holds only if the
                // root sat at zero before EnforceGridTransform moved it.
                if (s_gridScaled)
                {
                    InventoryGrid grid = (InventoryGrid)containerGridField.GetValue(uiInstance);
                    if (grid != null && grid.m_gridRoot != null)
                    {
                        grid.m_gridRoot.localScale = Vector3.one;
                        grid.m_gridRoot.anchoredPosition = Vector2.zero;
                    }
                    s_gridScaled = false;
                }

                // Puts the grid and the ContainerScroll panel back to fixed offsets and sizes,
                // replacing the values InjectUI set in gallery mode.
                if (s_viewportAdjusted)
                {
                    InventoryGrid grid = (InventoryGrid)containerGridField.GetValue(uiInstance);
                    
                    // Restore ContainerElementGroup sizing
                    RectTransform elementGroupRect = grid != null ? grid.GetComponent<RectTransform>() : null;
                    if (elementGroupRect != null)
                    {
                        // Only the vertical offsets are replaced; each horizontal component is
                        // copied from the current value.
                        elementGroupRect.offsetMax = new Vector2(elementGroupRect.offsetMax.x, -46f);
                        elementGroupRect.offsetMin = new Vector2(elementGroupRect.offsetMin.x, 0f);
                    }

                    // Restore ScrollArea container-panel sizing
                    if (uiInstance.m_container != null)
                    {
                        Transform containerScroll = uiInstance.m_container.transform.Find("ContainerScroll");
                        if (containerScroll != null)
                        {
                            RectTransform scrollRect = containerScroll.GetComponent<RectTransform>();
                            if (scrollRect != null)
                            {
                                scrollRect.anchoredPosition = new Vector2(scrollRect.anchoredPosition.x, -10f);
                                scrollRect.sizeDelta = new Vector2(scrollRect.sizeDelta.x, 278f);
                            }
                        }
                    }
                    s_viewportAdjusted = false;
                }
            }
        }

        /// <summary>
        /// Shrinks and shifts the grid root for wide or four-row containers so the overlay labels
        /// fit beside the slots. For example, an 8x4 grid takes the wide branch, giving scale 0.85
        /// at (38, -14). A 6x4 grid gets scale 0.85 at (24, -4), and a 6x3 grid is left alone.
        /// </summary>
        public static void EnforceGridTransform(InventoryGui gui)
        {
            if (gui == null) return;
            
            InventoryGrid grid = (InventoryGrid)containerGridField.GetValue(gui);
            if (grid == null || grid.m_gridRoot == null) return;

            int w = (int)gridWidthField.GetValue(grid);
            int h = (int)gridHeightField.GetValue(grid);
            
            // 1. Skip grid-root modification for Gallery layout grids (height > 4)
            if (h > 4)
            {
                return;
            }

            // 2. Wide grids (width >= 8)
            if (w >= 8)
            {
                // The width test comes first, so a grid that is both wide and four rows high takes
                // this offset, not the four-row one.
                grid.m_gridRoot.localScale = new Vector3(0.85f, 0.85f, 1f);
                grid.m_gridRoot.anchoredPosition = new Vector2(38f, -14f);
                s_gridScaled = true;
            }
            // 3. 4-row grids (height == 4)
            else if (h == 4)
            {
                // s_gridScaled tells OnHideContainer to reset scale and position when the chest
                // closes.
                grid.m_gridRoot.localScale = new Vector3(0.85f, 0.85f, 1f);
                grid.m_gridRoot.anchoredPosition = new Vector2(24f, -4f);
                s_gridScaled = true;
            }
        }

        /// <summary>
        /// Subscribed to the active chest's m_onChanged. It runs for every add, remove or move in
        /// that inventory, including the ones EquipRow triggers.
        /// </summary>
        private static void OnInventoryChanged()
        {
            if (activeStand != null)
            {
                ArmorGalleryRotator rotator = activeStand.GetComponent<ArmorGalleryRotator>();
                if (rotator != null)
                {
                    // Refreshes the stand from the chest contents right after the change, so a
                    // dragged item shows on the stand without reopening the chest.
                    rotator.UpdateStandVisualsFromActiveRow();
                }

                // Existing UI buttons remain active while inventory operations stay inside this same container.
                if (InventoryGui.instance != null && activeContainer != null)
                {
                    UpdateMisplacedSlotHighlights(InventoryGui.instance, activeContainer);
                }
            }
        }

        /// <summary>
        /// Finds the stand linked to a container. It first asks every registered rotator, then
        /// falls back to a physics sphere search around the chest. Containers that fail
        /// IsAcceptableContainer return null at once, and the reject reason is discarded.
        /// </summary>
        public static ArmorStand GetLinkedArmorStand(Container container)
        {
            if (container == null || !ArmorGalleryRotator.IsAcceptableContainer(container, out _)) return null;

            // Fast path that needs no physics query when the stand's rotator is already
            // registered.
            foreach (ArmorGalleryRotator rot in ArmorGalleryRotator.s_allRotators)
            {
                if (rot != null && rot.m_stand != null && rot.IsChestLinked(container))
                {
                    return rot.m_stand;
                }
            }

            // The radius is the configured link distance plus 2, so a maximum distance of 10
            // searches 12 units around the chest position.
            float searchRadius = ArmorGalleryPlugin.configMaxLinkDistance.Value + 2f;
            Collider[] colliders = Physics.OverlapSphere(container.transform.position, searchRadius);
            foreach (Collider col in colliders)
            {
                // GetComponentInParent lets a collider on any child of the stand count. A stand
                // with several colliders may be checked more than once, and the first linked hit
                // wins.
                ArmorStand stand = col.GetComponentInParent<ArmorStand>();
                if (stand != null)
                {
                    ArmorGalleryRotator rot = stand.GetComponent<ArmorGalleryRotator>();
                    if (rot != null && rot.IsChestLinked(container))
                    {
                        return stand;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a grid element into its slot GameObject. It accepts a Component, a GameObject, or
        /// any object with an m_go field, and returns null for an index out of range or a null
        /// element.
        /// </summary>
        private static GameObject GetSlotGameObject(IList elements, int index)
        {
            if (elements == null || index < 0 || index >= elements.Count) return null;
            object element = elements[index];
            if (element == null) return null;

            // The pattern checks come before the reflected field, so the field lookup only runs
            // for element types that are plain data objects.
            if (element is Component c) return c.gameObject;
            if (element is GameObject go) return go;

            // The field is looked up from the first such element's type and cached for the whole
            // session, so all elements are assumed to share that type.
            if (elementGoField == null)
            {
                elementGoField = element.GetType().GetField("m_go", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            if (elementGoField != null)
            {
                return (GameObject)elementGoField.GetValue(element);
            }

            return null;
        }

        /// <summary>
        /// Creates a TextMeshPro child under parent with the given font, or the default font when
        /// font is null.
        /// </summary>
        private static TextMeshProUGUI CreateTMPText(Transform parent, string name, TMP_FontAsset font)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // The object is kept inactive while the component and font are set up, because Unity
            // defers Awake and OnEnable on inactive objects, so the text first initialises with
            // the chosen font.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            TextMeshProUGUI txt = go.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                txt.font = font;
            }
            // Reactivated before returning, so callers always receive a visible text whose rect
            // they can then position.
            go.SetActive(true);
            return txt;
        }

        /// <summary>
        /// Builds the whole overlay for container: optional gallery resizing, pose and stance
        /// buttons, chest paging controls, column headers, per-row set labels and Equip buttons,
        /// then the misplaced-item highlights. Every created object goes into uiElements.
        /// </summary>
        public static void InjectUI(InventoryGui gui, Container container)
        {
            // Skips rebuilding while a full set of live overlay objects exists, so repeated calls
            // do not stack duplicate buttons.
            if (HasValidUIElements()) return;
            ClearUIElements();

            InventoryGrid grid = (InventoryGrid)containerGridField.GetValue(gui);
            if (grid == null || gui.m_container == null) return;

            int w = (int)gridWidthField.GetValue(grid);
            int h = (int)gridHeightField.GetValue(grid);
            IList elements = elementsField != null ? (IList)elementsField.GetValue(grid) : null;
            
            // Fewer elements than w * h means the grid has not been built for these dimensions
            // yet, and every index computed below could miss.
            if (elements == null || elements.Count < w * h) return;

            // If grid height/width is for gallery, ensure transform is updated properly
            if (h >= 4 || w >= 8)
            {
                // EnforceGridTransform itself returns early for heights above 4, so in gallery
                // mode this call changes nothing.
                EnforceGridTransform(gui);
            }

            TMP_FontAsset customFont = gui.m_containerName != null ? gui.m_containerName.font : null;
            ArmorGalleryRotator rotator = activeStand != null ? activeStand.GetComponent<ArmorGalleryRotator>() : null;

            // Standalone fallback if no stand/rotator found
            List<Container> linkedChests = rotator != null ? rotator.GetLinkedChests() : new List<Container> { container };

            // Without a rotator the list holds only this container, giving index 0, one page, and
            // no paging buttons.
            int activeChestIdx = linkedChests.IndexOf(container);
            if (activeChestIdx < 0) activeChestIdx = 0;

            // Set numbers continue across linked chests by adding the heights of all earlier
            // chests. For example, with heights 4, 4 and 2 and the third chest open, the count is
            // 1 + 4 + 4 = 9, so its rows read Set 9 and Set 10.
            int runningStartSet = 1;
            for (int i = 0; i < activeChestIdx; i++)
            {
                if (linkedChests[i] != null && linkedChests[i].GetInventory() != null)
                {
                    runningStartSet += linkedChests[i].GetInventory().GetHeight();
                }
            }

            // Grids taller than four rows switch to gallery mode, where buttons and headers are
            // parented to the container panel at fixed positions instead of to individual slots.
            bool isGalleryMode = (h > 4);

            if (isGalleryMode)
            {
                // Resize RectTransform to fit nav buttons comfortably at the top
                RectTransform gridRect = grid.GetComponent<RectTransform>();
                if (gridRect != null)
                {
                    // The grid rect is shrunk at top and bottom to leave room for the header row
                    // and the button row; OnHideContainer restores it through s_viewportAdjusted.
                    gridRect.offsetMax = new Vector2(gridRect.offsetMax.x, -50f);
                    gridRect.offsetMin = new Vector2(gridRect.offsetMin.x, 34f);
                }

                Transform containerScroll = gui.m_container.transform.Find("ContainerScroll");
                if (containerScroll != null)
                {
                    RectTransform scrollRect = containerScroll.GetComponent<RectTransform>();
                    if (scrollRect != null)
                    {
                        // Move panel up
                        scrollRect.anchoredPosition = new Vector2(scrollRect.anchoredPosition.x, -8f);
                        scrollRect.sizeDelta = new Vector2(scrollRect.sizeDelta.x, 256f);
                    }
                }
                // Marks the grid and scroll changes for OnHideContainer to undo.
                s_viewportAdjusted = true;
            }

            // Index (h - 1) * w is the first slot of the last row, for example 18 in a 6x4 grid;
            // outside gallery mode the pose and stance buttons hang below that slot.
            int bottomLeftIndex = (h - 1) * w;
            GameObject bottomLeftSlot = GetSlotGameObject(elements, bottomLeftIndex);

            // 1. Pose / Stance Cycling Buttons
            if (activeStand != null && rotator != null && (isGalleryMode || bottomLeftSlot != null))
            {
                // Outside gallery mode this branch is reached only when the slot exists, so
                // bottomLeftSlot is never dereferenced while null.
                Transform poseBtnParent = isGalleryMode ? gui.m_container.transform : bottomLeftSlot.transform;

                GameObject poseBtnGo = new GameObject("AG_PoseBtn", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                poseBtnGo.transform.SetParent(poseBtnParent, false);
                
                RectTransform poseRt = poseBtnGo.GetComponent<RectTransform>();
                if (isGalleryMode)
                {
                    poseRt.anchorMin = new Vector2(0.5f, 0.5f);
                    poseRt.anchorMax = new Vector2(0.5f, 0.5f);
                    poseRt.pivot = new Vector2(0.5f, 0.5f);
                    poseRt.anchoredPosition = new Vector2(-225f, -152f); // Bottom-left of the nav row
                }
                else
                {
                    poseRt.anchorMin = new Vector2(0.5f, 0.5f);
                    poseRt.anchorMax = new Vector2(0.5f, 0.5f);
                    poseRt.pivot = new Vector2(0, 1);
                    poseRt.anchoredPosition = new Vector2(-36f, -38f);
                }
                // Pose, stance and paging buttons share an 82x26 size and the same dark background
                // so the button row lines up.
                poseRt.sizeDelta = new Vector2(82f, 26f);

                Image poseBtnImg = poseBtnGo.GetComponent<Image>();
                poseBtnImg.color = new Color(0.12f, 0.12f, 0.12f, 0.95f);

                TextMeshProUGUI poseBtnText = CreateTMPText(poseBtnGo.transform, "Text", customFont);
                RectTransform poseTxtRt = poseBtnText.rectTransform;
                poseTxtRt.anchorMin = Vector2.zero;
                poseTxtRt.anchorMax = Vector2.one;
                poseTxtRt.offsetMin = Vector2.zero;
                poseTxtRt.offsetMax = Vector2.zero;

                // The rotator's pose index is shown one-based, so index 0 of 5 reads Pose 1/5.
                poseBtnText.text = $"Pose {rotator.GetCurrentPose() + 1}/{rotator.GetMaxPoses()}";
                poseBtnText.fontSize = 11.5f;
                poseBtnText.alignment = TextAlignmentOptions.Center;
                poseBtnText.color = new Color(1f, 0.85f, 0.3f, 1f);
                poseBtnText.raycastTarget = false;

                Button poseBtn = poseBtnGo.GetComponent<Button>();
                // The label is rewritten after each cycle from the rotator's new state, not by
                // counting clicks here.
                poseBtn.onClick.AddListener(() =>
                {
                    rotator.CyclePose();
                    poseBtnText.text = $"Pose {rotator.GetCurrentPose() + 1}/{rotator.GetMaxPoses()}";
                });

                poseBtnGo.SetActive(true);
                uiElements.Add(poseBtnGo);

                GameObject stanceBtnGo = new GameObject("AG_StanceBtn", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                stanceBtnGo.transform.SetParent(poseBtnParent, false);
                
                RectTransform stanceRt = stanceBtnGo.GetComponent<RectTransform>();
                if (isGalleryMode)
                {
                    stanceRt.anchorMin = new Vector2(0.5f, 0.5f);
                    stanceRt.anchorMax = new Vector2(0.5f, 0.5f);
                    stanceRt.pivot = new Vector2(0.5f, 0.5f);
                    stanceRt.anchoredPosition = new Vector2(-137f, -152f); // Right beside the pose button
                }
                else
                {
                    stanceRt.anchorMin = new Vector2(0.5f, 0.5f);
                    stanceRt.anchorMax = new Vector2(0.5f, 0.5f);
                    stanceRt.pivot = new Vector2(0, 1);
                    stanceRt.anchoredPosition = new Vector2(52f, -38f);
                }
                stanceRt.sizeDelta = new Vector2(82f, 26f);

                Image stanceBtnImg = stanceBtnGo.GetComponent<Image>();
                stanceBtnImg.color = new Color(0.12f, 0.12f, 0.12f, 0.95f);

                TextMeshProUGUI stanceBtnText = CreateTMPText(stanceBtnGo.transform, "Text", customFont);
                RectTransform stanceTxtRt = stanceBtnText.rectTransform;
                stanceTxtRt.anchorMin = Vector2.zero;
                stanceTxtRt.anchorMax = Vector2.one;
                stanceTxtRt.offsetMin = Vector2.zero;
                stanceTxtRt.offsetMax = Vector2.zero;

                // The label is read from the rotator both at build time and after each toggle, so
                // it always reflects the rotator's state.
                stanceBtnText.text = rotator.GetWeaponsEquipped() ? "Equipped" : "Stowed";
                stanceBtnText.fontSize = 11.5f;
                stanceBtnText.alignment = TextAlignmentOptions.Center;
                stanceBtnText.color = new Color(1f, 0.85f, 0.3f, 1f);
                stanceBtnText.raycastTarget = false;

                Button stanceBtn = stanceBtnGo.GetComponent<Button>();
                stanceBtn.onClick.AddListener(() =>
                {
                    rotator.ToggleWeaponsEquipped();
                    stanceBtnText.text = rotator.GetWeaponsEquipped() ? "Equipped" : "Stowed";
                });

                stanceBtnGo.SetActive(true);
                uiElements.Add(stanceBtnGo);
            }

            // 2. Next/Prev Navigation Buttons around page label ("Chest x/n")
            if (linkedChests.Count > 1)
            {
                // Next button at absolute bottom-right of the gallery grid
                int nextSlotIdx = ((h - 1) * w) + (w - 1);
                GameObject nextSlot = GetSlotGameObject(elements, nextSlotIdx);
                // Index (h - 1) * w + (w - 1) is the last slot of the grid, for example 23 in a
                // 6x4 grid; the page label and both paging buttons share its parent.
                if (isGalleryMode || nextSlot != null)
                {
                    Transform nextBtnParent = isGalleryMode ? gui.m_container.transform : nextSlot.transform;

                    GameObject nextBtnGo = new GameObject("AG_NextChestBtn", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                    nextBtnGo.transform.SetParent(nextBtnParent, false);
                    
                    RectTransform nextRt = nextBtnGo.GetComponent<RectTransform>();
                    if (isGalleryMode)
                    {
                        nextRt.anchorMin = new Vector2(0.5f, 0.5f);
                        nextRt.anchorMax = new Vector2(0.5f, 0.5f);
                        nextRt.pivot = new Vector2(0.5f, 0.5f);
                        nextRt.anchoredPosition = new Vector2(225f, -152f); // Bottom-right of the nav row
                    }
                    else
                    {
                        nextRt.anchorMin = new Vector2(0.5f, 0.5f);
                        nextRt.anchorMax = new Vector2(0.5f, 0.5f);
                        nextRt.pivot = new Vector2(1, 1);
                        nextRt.anchoredPosition = new Vector2(36f, -38f);
                    }
                    nextRt.sizeDelta = new Vector2(82f, 26f);

                    Image nextBtnImg = nextBtnGo.GetComponent<Image>();
                    // Both paging buttons are always created once there are two or more chests; at
                    // either end the button is dimmed, made non-interactable, and given no
                    // listener.
                    bool canGoNext = (activeChestIdx < linkedChests.Count - 1);
                    nextBtnImg.color = canGoNext ? new Color(0.12f, 0.12f, 0.12f, 0.95f) : new Color(0.12f, 0.12f, 0.12f, 0.4f);

                    TextMeshProUGUI nextBtnText = CreateTMPText(nextBtnGo.transform, "Text", customFont);
                    RectTransform nextTxtRt = nextBtnText.rectTransform;
                    nextTxtRt.anchorMin = Vector2.zero;
                    nextTxtRt.anchorMax = Vector2.one;
                    nextTxtRt.offsetMin = Vector2.zero;
                    nextTxtRt.offsetMax = Vector2.zero;

                    nextBtnText.text = $"Next ({ArmorGalleryPlugin.configNextChestKey.Value}) >";
                    nextBtnText.fontSize = 11f;
                    nextBtnText.alignment = TextAlignmentOptions.Center;
                    nextBtnText.color = canGoNext ? new Color(1f, 0.85f, 0.3f, 1f) : new Color(0.6f, 0.6f, 0.6f, 0.5f);
                    nextBtnText.raycastTarget = false;

                    Button nextBtn = nextBtnGo.GetComponent<Button>();
                    nextBtn.interactable = canGoNext;
                    if (canGoNext)
                    {
                        // The target index is fixed when the overlay is built, which is enough
                        // because every page switch rebuilds the overlay with a fresh index.
                        int targetIdx = activeChestIdx + 1;
                        nextBtn.onClick.AddListener(() =>
                        {
                            // The click captures this build's linkedChests list, so a chest linked
                            // later only appears after the overlay is rebuilt.
                            SwitchToContainer(gui, linkedChests[targetIdx]);
                        });
                    }

                    nextBtnGo.SetActive(true);
                    uiElements.Add(nextBtnGo);

                    // Prev button to the left of Next button
                    GameObject prevBtnGo = new GameObject("AG_PrevChestBtn", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                    prevBtnGo.transform.SetParent(nextBtnParent, false);
                    
                    RectTransform prevRt = prevBtnGo.GetComponent<RectTransform>();
                    if (isGalleryMode)
                    {
                        prevRt.anchorMin = new Vector2(0.5f, 0.5f);
                        prevRt.anchorMax = new Vector2(0.5f, 0.5f);
                        prevRt.pivot = new Vector2(0.5f, 0.5f);
                        prevRt.anchoredPosition = new Vector2(137f, -152f); // Right beside "Chest x/n" page label
                    }
                    else
                    {
                        prevRt.anchorMin = new Vector2(0.5f, 0.5f);
                        prevRt.anchorMax = new Vector2(0.5f, 0.5f);
                        prevRt.pivot = new Vector2(1, 1);
                        prevRt.anchoredPosition = new Vector2(-52f, -38f);
                    }
                    prevRt.sizeDelta = new Vector2(82f, 26f);

                    Image prevBtnImg = prevBtnGo.GetComponent<Image>();
                    // Uses the same dimmed colors and disabled state as Next when the first chest
                    // is open.
                    bool canGoPrev = (activeChestIdx > 0);
                    prevBtnImg.color = canGoPrev ? new Color(0.12f, 0.12f, 0.12f, 0.95f) : new Color(0.12f, 0.12f, 0.12f, 0.4f);

                    TextMeshProUGUI prevBtnText = CreateTMPText(prevBtnGo.transform, "Text", customFont);
                    RectTransform prevTxtRt = prevBtnText.rectTransform;
                    prevTxtRt.anchorMin = Vector2.zero;
                    prevTxtRt.anchorMax = Vector2.one;
                    prevTxtRt.offsetMin = Vector2.zero;
                    prevTxtRt.offsetMax = Vector2.zero;

                    prevBtnText.text = $"< Prev ({ArmorGalleryPlugin.configPrevChestKey.Value})";
                    prevBtnText.fontSize = 11f;
                    prevBtnText.alignment = TextAlignmentOptions.Center;
                    prevBtnText.color = canGoPrev ? new Color(1f, 0.85f, 0.3f, 1f) : new Color(0.6f, 0.6f, 0.6f, 0.5f);
                    prevBtnText.raycastTarget = false;

                    Button prevBtn = prevBtnGo.GetComponent<Button>();
                    prevBtn.interactable = canGoPrev;
                    if (canGoPrev)
                    {
                        int targetIdx = activeChestIdx - 1;
                        prevBtn.onClick.AddListener(() =>
                        {
                            SwitchToContainer(gui, linkedChests[targetIdx]);
                        });
                    }

                    prevBtnGo.SetActive(true);
                    uiElements.Add(prevBtnGo);

                    // Page indicator label
                    TextMeshProUGUI pageLabelText = CreateTMPText(nextBtnParent, "AG_PageLabel", customFont);
                    RectTransform pageRt = pageLabelText.rectTransform;
                    if (isGalleryMode)
                    {
                        pageRt.anchorMin = new Vector2(0.5f, 0.5f);
                        pageRt.anchorMax = new Vector2(0.5f, 0.5f);
                        pageRt.pivot = new Vector2(0.5f, 0.5f);
                        pageRt.anchoredPosition = new Vector2(0f, -152f); // Center of the nav row
                        pageLabelText.alignment = TextAlignmentOptions.Center;
                    }
                    else
                    {
                        pageRt.anchorMin = new Vector2(0.5f, 0.5f);
                        pageRt.anchorMax = new Vector2(0.5f, 0.5f);
                        pageRt.pivot = new Vector2(1, 1);
                        pageRt.anchoredPosition = new Vector2(-140f, -38f); // Left of Prev button
                        pageLabelText.alignment = TextAlignmentOptions.Right;
                    }
                    pageRt.sizeDelta = new Vector2(74f, 26f);

                    // Page numbers are one-based, so the second of three linked chests shows Chest
                    // 2/3.
                    pageLabelText.text = $"Chest {activeChestIdx + 1}/{linkedChests.Count}";
                    pageLabelText.fontSize = 11.5f;
                    pageLabelText.color = Color.white;
                    pageLabelText.raycastTarget = false;
                    uiElements.Add(pageLabelText.gameObject);
                }
            }

            // 3. Headers for columns (Head, Chest, Legs, Shield, Weapon, Cape)
            string[] columnHeaders = { "Head", "Chest", "Legs", "Shield", "Weapon", "Cape" };
            // One header per column, taken from the top-row slot; columns 0 to 5 get gold
            // equip-slot names and any wider column is labelled Extra in grey.
            for (int col = 0; col < w; col++)
            {
                GameObject slotGo = GetSlotGameObject(elements, col);
                if (slotGo == null) continue;

                string headerText = (col < columnHeaders.Length) ? columnHeaders[col] : "Extra";
                Color headerColor = (col < columnHeaders.Length) ? new Color(1f, 0.85f, 0.3f, 1f) : new Color(0.72f, 0.72f, 0.72f, 0.9f);

                Transform headerParent = isGalleryMode ? gui.m_container.transform : slotGo.transform;

                TextMeshProUGUI hText = CreateTMPText(headerParent, "AG_Header_" + headerText, customFont);
                RectTransform headerRt = hText.rectTransform;
                if (isGalleryMode)
                {
                    headerRt.anchorMin = new Vector2(0f, 1f);
                    headerRt.anchorMax = new Vector2(0f, 1f);
                    headerRt.pivot = new Vector2(0.5f, 0.5f);
                    // Position header in the container layout flow precisely above this column by translating world coordinates
                    Vector3 worldPos = slotGo.transform.TransformPoint(new Vector3(32f, -32f, 0f));
                    // Only the x of the slot point is taken, converted from the slot's space into
                    // the panel's, so the header follows its column even after scaling; y is a
                    // fixed -38.
                    Vector3 localPos = gui.m_container.transform.InverseTransformPoint(worldPos);
                    headerRt.anchoredPosition = new Vector2(localPos.x, -38f);
                }
                else
                {
                    headerRt.anchorMin = new Vector2(0.5f, 0.5f);
                    headerRt.anchorMax = new Vector2(0.5f, 0.5f);
                    headerRt.pivot = new Vector2(0.5f, 0.5f);
                    headerRt.anchoredPosition = new Vector2(0f, 36f); // Above the top slot
                }
                headerRt.sizeDelta = new Vector2(60f, 16f);

                hText.text = headerText;
                hText.fontSize = 12f;
                hText.alignment = TextAlignmentOptions.Center;
                hText.color = headerColor;
                hText.overflowMode = TextOverflowModes.Overflow;
                hText.textWrappingMode = TextWrappingModes.NoWrap;
                hText.raycastTarget = false;
                uiElements.Add(hText.gameObject);
            }

            // 4. Set label left of column 0 and Equip button right of the last column, per row
            for (int row = 0; row < h; row++)
            {
                // Row labels attach to column 0 and Equip buttons to the last column, so both move
                // with their slots when the grid scrolls.
                GameObject slotGo = GetSlotGameObject(elements, row * w);
                if (slotGo != null)
                {
                    TextMeshProUGUI labelText = CreateTMPText(slotGo.transform, "AG_Label_" + row, customFont);
                    RectTransform labelRt = labelText.rectTransform;
                    labelRt.anchorMin = new Vector2(0.5f, 0.5f);
                    labelRt.anchorMax = new Vector2(0.5f, 0.5f);
                    labelRt.pivot = new Vector2(1, 0.5f);
                    // The right pivot at -36 ends the label text at that offset from the slot
                    // centre, placing it to the left of column 0.
                    labelRt.anchoredPosition = new Vector2(-36f, 0f);
                    labelRt.sizeDelta = new Vector2(46f, 20f);

                    labelText.text = "Set " + (runningStartSet + row);
                    labelText.fontSize = 11f;
                    labelText.alignment = TextAlignmentOptions.Right;
                    labelText.color = Color.white;
                    labelText.raycastTarget = false;
                    uiElements.Add(labelText.gameObject);
                }

                // A missing last-column slot skips only this row's Equip button; the set label
                // above is already added.
                GameObject equipSlotGo = GetSlotGameObject(elements, (row * w) + (w - 1));
                if (equipSlotGo == null) continue;

                // The row is copied into a fresh local so each button's closure keeps its own row
                // instead of sharing the loop variable.
                int rowCapture = row;
                GameObject equipBtnGo = new GameObject("AG_EquipBtn_" + row, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                equipBtnGo.transform.SetParent(equipSlotGo.transform, false);

                RectTransform btnRt = equipBtnGo.GetComponent<RectTransform>();
                btnRt.anchorMin = new Vector2(0.5f, 0.5f);
                btnRt.anchorMax = new Vector2(0.5f, 0.5f);
                btnRt.pivot = new Vector2(0, 0.5f);
                btnRt.anchoredPosition = new Vector2(36f, 0f);
                btnRt.sizeDelta = new Vector2(54f, 26f);

                Image btnImg = equipBtnGo.GetComponent<Image>();
                btnImg.color = new Color(0.12f, 0.12f, 0.12f, 0.9f);

                TextMeshProUGUI btnText = CreateTMPText(equipBtnGo.transform, "Text", customFont);
                RectTransform txtRt = btnText.GetComponent<RectTransform>();
                txtRt.anchorMin = Vector2.zero;
                txtRt.anchorMax = Vector2.one;
                txtRt.offsetMin = Vector2.zero;
                txtRt.offsetMax = Vector2.zero;

                btnText.text = "Equip";
                btnText.fontSize = 11f;
                btnText.alignment = TextAlignmentOptions.Center;
                btnText.color = new Color(1f, 0.85f, 0.3f, 1f);
                btnText.raycastTarget = false;

                Button btn = equipBtnGo.GetComponent<Button>();
                // activeStand is a static field read when the button is clicked, not when it is
                // built; if the gallery has closed by then, EquipRow receives null and returns.
                btn.onClick.AddListener(() => EquipRow(container, activeStand, rowCapture));

                equipBtnGo.SetActive(true);
                uiElements.Add(equipBtnGo);
            }

            UpdateMisplacedSlotHighlights(gui, container);
        }

        /// <summary>
        /// Shows an orange glow and a "!" badge on every slot in columns 0 to 5 whose item fails
        /// IsItemValidForSlot for that column, and hides them on every other slot. It runs after
        /// each build and after every inventory change.
        /// </summary>
        public static void UpdateMisplacedSlotHighlights(InventoryGui gui, Container container)
        {
            // Requires an active stand, so after OnHideContainer this does nothing even if called.
            if (gui == null || container == null || activeStand == null) return;

            InventoryGrid grid = (InventoryGrid)containerGridField.GetValue(gui);
            if (grid == null) return;

            int w = (int)gridWidthField.GetValue(grid);
            int h = (int)gridHeightField.GetValue(grid);
            IList elements = elementsField != null ? (IList)elementsField.GetValue(grid) : null;
            if (elements == null || elements.Count < w * h) return;

            Inventory inv = container.GetInventory();
            if (inv == null) return;

            TMP_FontAsset customFont = gui.m_containerName != null ? gui.m_containerName.font : null;

            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    int elementIdx = row * w + col;
                    GameObject slotGo = GetSlotGameObject(elements, elementIdx);
                    if (slotGo == null) continue;

                    // Existing markers are found by child name and reused, so repeated calls
                    // toggle visibility instead of creating more objects.
                    Transform glowTf = slotGo.transform.Find("AG_MisplacedGlow");
                    Transform badgeTf = slotGo.transform.Find("AG_MisplacedBadge");
                    // Only the first six columns map to equip slots; further columns are never flagged
                    bool isPlayerSlot = col < 6;
                    // Inventory cells are looked up by (col, row), matching the slot element at
                    // row * w + col.
                    ItemDrop.ItemData item = inv.GetItemAt(col, row);

                    bool isMisplaced = isPlayerSlot && item != null && !InventoryGrid_DropItem_Patch.IsItemValidForSlot(col, item, null, -1);

                    if (isMisplaced)
                    {
                        // New markers go into uiElements, so they are destroyed with the rest of
                        // the overlay when the chest closes or is paged away.
                        if (glowTf == null)
                        {
                            GameObject glowGo = new GameObject("AG_MisplacedGlow", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                            glowGo.transform.SetParent(slotGo.transform, false);
                            RectTransform glowRt = glowGo.GetComponent<RectTransform>();
                            glowRt.anchorMin = Vector2.zero;
                            glowRt.anchorMax = Vector2.one;
                            glowRt.offsetMin = Vector2.zero;
                            glowRt.offsetMax = Vector2.zero;
                            Image glowImg = glowGo.GetComponent<Image>();
                            glowImg.color = new Color(1f, 0.55f, 0f, 0.35f);
                            glowImg.raycastTarget = false;
                            glowTf = glowGo.transform;
                            uiElements.Add(glowGo);
                        }
                        glowTf.gameObject.SetActive(true);

                        if (badgeTf == null)
                        {
                            GameObject badgeGo = new GameObject("AG_MisplacedBadge", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                            badgeGo.transform.SetParent(slotGo.transform, false);
                            RectTransform badgeRt = badgeGo.GetComponent<RectTransform>();
                            badgeRt.anchorMin = new Vector2(1f, 1f);
                            badgeRt.anchorMax = new Vector2(1f, 1f);
                            badgeRt.pivot = new Vector2(1f, 1f);
                            badgeRt.anchoredPosition = new Vector2(-2f, -2f);
                            badgeRt.sizeDelta = new Vector2(18f, 18f);
                            Image badgeImg = badgeGo.GetComponent<Image>();
                            badgeImg.color = new Color(0.95f, 0.6f, 0.05f, 0.95f);
                            badgeImg.raycastTarget = false;

                            TextMeshProUGUI warnText = CreateTMPText(badgeGo.transform, "AG_WarningText", customFont);
                            RectTransform warnRt = warnText.rectTransform;
                            warnRt.anchorMin = Vector2.zero;
                            warnRt.anchorMax = Vector2.one;
                            warnRt.offsetMin = Vector2.zero;
                            warnRt.offsetMax = Vector2.zero;

                            warnText.text = "!";
                            warnText.fontSize = 13f;
                            warnText.fontStyle = FontStyles.Bold;
                            warnText.alignment = TextAlignmentOptions.Center;
                            warnText.color = new Color(0.1f, 0.1f, 0.1f, 1f);
                            warnText.raycastTarget = false;

                            badgeTf = badgeGo.transform;
                            uiElements.Add(badgeGo);
                        }
                        badgeTf.gameObject.SetActive(true);
                    }
                    else
                    {
                        // Empty slots, valid items and columns 6 and beyond all land here and just
                        // hide any marker left from an earlier pass.
                        if (glowTf != null) glowTf.gameObject.SetActive(false);
                        if (badgeTf != null) badgeTf.gameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps one chest row with the player's gear, column by column. A filled chest cell with
        /// an equipped player item is exchanged; a filled cell with nothing equipped is moved into
        /// the backpack and equipped. A cell that is empty, or whose item fails slot validation, is
        /// left alone.
        /// </summary>
        private static void EquipRow(Container container, ArmorStand stand, int row)
        {
            if (Player.m_localPlayer == null || container == null || stand == null) return;

            Inventory chest = container.GetInventory();
            Inventory playerInv = Player.m_localPlayer.GetInventory();
            if (chest == null || playerInv == null) return;

            // Only iterate over the chest columns bounded by the Armor Stand slots
            int standSlots = stand.m_slots.Count;
            int chestW = chest.GetWidth();
            // Columns past the stand's slot count are never touched. For example, 6 stand slots
            // and a chest 8 wide limit the loop to columns 0 to 5.
            int limit = Math.Min(standSlots, chestW);

            for (int col = 0; col < limit; col++)
            {
                ItemDrop.ItemData chestItem = chest.GetItemAt(col, row);
                ItemDrop.ItemData playerItem = GetPlayerEquippedItemForSlot(col);

                if (chestItem == null && playerItem == null) continue; // nothing to swap

                // Do not equip items that fail validation checks
                if (chestItem != null && !InventoryGrid_DropItem_Patch.IsItemValidForSlot(col, chestItem, null, -1)) continue;

                // The exchange removes both items before adding either, so the chest cell and the
                // backpack cell are free when each item is placed. For example, a chest helmet at
                // (0, 2) and an equipped helmet at backpack (3, 1) end up swapped: the worn helmet
                // sits at chest (0, 2) and the chest helmet is equipped from (3, 1).
                if (chestItem != null && playerItem != null)
                {
                    // Swap paths
                    Player.m_localPlayer.UnequipItem(playerItem, false);

                    // Copy grid position values
                    Vector2i chestPos = playerItem.m_gridPos;

                    // The player's item is unequipped before it leaves the inventory, so it is no
                    // longer worn while stored in the chest.
                    playerInv.RemoveItem(playerItem);
                    chest.RemoveItem(chestItem);

                    playerItem.m_gridPos = new Vector2i(col, row);
                    chest.AddItem(playerItem, new Vector2i(col, row));

                    chestItem.m_gridPos = chestPos;
                    playerInv.AddItem(chestItem, chestPos);

                    Player.m_localPlayer.EquipItem(chestItem, false);
                }
                else if (chestItem != null && playerItem == null)
                {
                    // Equip chest to empty player spot
                    chest.RemoveItem(chestItem);
                    // AddItem without a position picks any free backpack cell; its result decides
                    // between equipping and returning the item to the chest.
                    if (playerInv.AddItem(chestItem))
                    {
                        Player.m_localPlayer.EquipItem(chestItem, false);
                    }
                    else
                    {
                        // No room in backpack, put back
                        chestItem.m_gridPos = new Vector2i(col, row);
                        // The item is put back into the same cell it came from, keeping the row
                        // intact, and the player is shown the message.
                        chest.AddItem(chestItem, new Vector2i(col, row));
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Inventory full!");
                    }
                }
            }

            // Force active update pass directly
            if (chest.m_onChanged != null)
            {
                // Invoking the chest's handler runs OnInventoryChanged, refreshing the stand and
                // the misplaced markers after the whole row has been processed instead of after
                // each cell.
                chest.m_onChanged.Invoke();
            }
            if (playerInv.m_onChanged != null)
            {
                playerInv.m_onChanged.Invoke();
            }

            // Update stand visuals immediately
            ArmorGalleryRotator rotator = stand.GetComponent<ArmorGalleryRotator>();
            if (rotator != null)
            {
                // Also called directly, so the stand updates even when the handler has been
                // unsubscribed or the chest reported no change.
                rotator.UpdateStandVisualsFromActiveRow();
            }
        }

        /// <summary>
        /// Maps a gallery column to the equipped player item for that slot. Columns 0, 1, 2 and 5
        /// match by item type (helmet, chest, legs, shoulder); column 3 takes a shield or whatever
        /// is in the left hand, and column 4 whatever is in the right hand.
        /// </summary>
        private static ItemDrop.ItemData GetPlayerEquippedItemForSlot(int slotIndex)
        {
            if (Player.m_localPlayer == null) return null;
            Inventory inv = Player.m_localPlayer.GetInventory();
            if (inv == null) return null;

            foreach (var item in inv.GetAllItems())
            {
                // Only equipped items are checked, so a spare helmet in the backpack never matches
                // column 0.
                if (!item.m_equipped) continue;

                switch (slotIndex)
                {
                    case 0: if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet) return item; break;
                    case 1: if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) return item; break;
                    case 2: if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs) return item; break;
                    // Hand items are compared by reference with the Humanoid's reflected left and
                    // right item fields; if either field was not found, that part of the match is
                    // skipped.
                    case 3: if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || (leftItemField != null && item == (ItemDrop.ItemData)leftItemField.GetValue(Player.m_localPlayer))) return item; break;
                    case 4: if (rightItemField != null && item == (ItemDrop.ItemData)rightItemField.GetValue(Player.m_localPlayer)) return item; break;
                    case 5: if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) return item; break;
                }
            }
            // Indices outside 0 to 5 and slots with nothing equipped return null, which EquipRow
            // treats as an empty player slot.
            return null;
        }
    }
}
