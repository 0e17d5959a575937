/*
 * Adds controls to the game's container window when the open chest is linked to an armor stand.
 * The controls are pose and stance buttons, previous/next chest navigation, column headers, "Set"
 * row labels, per-row Equip buttons and warning highlights on misplaced items. OnShowContainer is
 * the entry point: it first tears down any earlier state through OnHideContainer, then looks up
 * the stand, subscribes to the chest's change event and calls InjectUI. The static fields
 * activeStand, activeContainer, uiElements and s_gridScaled are shared by every method here, and
 * OnHideContainer resets all of them. SwitchToContainer moves the open window between linked
 * chests by releasing one chest, claiming the other, swapping the gui's private current-container
 * field, forcing a grid rebuild and then re-running OnShowContainer.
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
    public static class ArmorGalleryUI
    {
        /// <summary>
        /// Set only when OnShowContainer finds a linked stand, and cleared by OnHideContainer. The
        /// Equip button callbacks read this field at click time rather than capturing it.
        /// </summary>
        public static ArmorStand activeStand = null;
        /// <summary>
        /// Holds every object created by InjectUI and by the highlight pass. HasValidUIElements
        /// checks this list to skip rebuilding, and ClearUIElements destroys everything in it.
        /// </summary>
        public static List<GameObject> uiElements = new List<GameObject>();
        /// <summary>
        /// Reflection handles to non-public members of the inventory gui and grid, looked up once
        /// when the class is first used. GetField returns null when a name is not found.
        /// </summary>
        public static FieldInfo currentContainerField = typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.NonPublic | BindingFlags.Instance);
        public static FieldInfo containerGridField = typeof(InventoryGui).GetField("m_containerGrid", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo firstContainerUpdateField = typeof(InventoryGui).GetField("m_firstContainerUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo gridWidthField = typeof(InventoryGrid).GetField("m_width", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo gridHeightField = typeof(InventoryGrid).GetField("m_height", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo elementsField = typeof(InventoryGrid).GetField("m_elements", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Resolved lazily from the runtime type of the first grid element GetSlotGameObject sees,
        /// then reused for all later lookups.
        /// </summary>
        private static FieldInfo elementGoField = null;
        public static Container activeContainer = null;
        /// <summary>
        /// Records that EnforceGridTransform changed the grid root, so that OnHideContainer
        /// restores scale and position only when they were actually altered.
        /// </summary>
        private static bool s_gridScaled = false;
        private static MethodInfo updateContainerMethod = typeof(InventoryGui).GetMethod("UpdateContainer", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Opens a different chest in the already-open window. It rejects a chest another player is
        /// using, releases the old chest, takes network ownership of the new one and marks it in
        /// use. It then points the gui at the new chest, forces a rebuild of the grid, and rebuilds
        /// the overlays on top of it.
        /// </summary>
        public static void SwitchToContainer(InventoryGui gui, Container targetChest)
        {
            if (gui == null || targetChest == null) return;

            Container currentChest = (Container)currentContainerField.GetValue(gui);
            // The in-use test is skipped when the target is the chest already open, because this
            // player is the one holding it.
            if (currentChest != targetChest && targetChest.IsInUse())
            {
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Armor Gallery: Chest is in use by another player!", 0, null);
                return;
            }

            if (currentChest != null && currentChest != targetChest)
            {
                // Releases the previous chest so other players can open it once the window has
                // moved on.
                currentChest.SetInUse(false);
            }

            ZNetView targetNetView = targetChest.GetComponent<ZNetView>();
            if (targetNetView != null && targetNetView.IsValid())
            {
                // Ownership of the chest's network object is taken before it is marked in use, so
                // the in-use flag and later item moves are made by the owning peer.
                if (!targetNetView.IsOwner())
                {
                    targetNetView.ClaimOwnership();
                }
            }

            targetChest.SetInUse(true);

            // Keeps the window open while the player stands near one chest and browses a linked
            // chest farther away. For example, a link distance of 10 gives an auto-close distance
            // of 15. OnHideContainer puts back 4.0.
            gui.m_autoCloseDistance = ArmorGalleryPlugin.configMaxLinkDistance.Value + 5.0f;

            if (firstContainerUpdateField != null)
            {
                firstContainerUpdateField.SetValue(gui, true);
            }

            // The current-container field must be swapped before UpdateContainer runs, so the grid
            // is rebuilt from the new chest's inventory. OnShowContainer then injects into that
            // rebuilt grid.
            currentContainerField.SetValue(gui, targetChest);

            if (Player.m_localPlayer != null && updateContainerMethod != null)
            {
                updateContainerMethod.Invoke(gui, new object[] { Player.m_localPlayer });
            }

            OnShowContainer(gui, targetChest);
        }

        /// <summary>
        /// Always starts with OnHideContainer, so the previous handler and overlays are removed
        /// even when the new container turns out not to be linked. An early return leaves
        /// activeStand and activeContainer null, and no overlays are built.
        /// </summary>
        public static void OnShowContainer(InventoryGui gui, Container container)
        {
            OnHideContainer(gui);

            if (container == null || gui == null) return;

            activeStand = GetLinkedArmorStand(container);
            if (activeStand == null)
            {
                return;
            }

            activeContainer = container;

            if (container.GetInventory() != null)
            {
                // Paired with the unsubscribe in OnHideContainer. Because every show first runs a
                // hide, the handler stays attached at most once, to the current chest.
                container.GetInventory().m_onChanged += OnInventoryChanged;
            }

            InjectUI(gui, container);
        }

        /// <summary>
        /// Returns false for an empty list and as soon as any entry is null. Destroyed objects also
        /// compare equal to null under Unity's overloaded equality, so a half-destroyed set of
        /// overlays counts as invalid.
        /// </summary>
        public static bool HasValidUIElements()
        {
            if (uiElements == null || uiElements.Count == 0) return false;
            for (int i = 0; i < uiElements.Count; i++)
            {
                if (uiElements[i] == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Destroys every surviving overlay object and empties the list. Entries that are already
        /// destroyed are skipped, and a null list is a no-op.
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
        /// Undoes everything OnShowContainer and EnforceGridTransform set up: it detaches the
        /// change handler, clears the stand and container, and destroys the overlays. It then
        /// restores the auto-close distance and grid transform on the given gui, or on the global
        /// instance when none is passed.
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

            activeContainer = null;
            activeStand = null;
            ClearUIElements();

            InventoryGui targetGui = gui != null ? gui : InventoryGui.instance;
            if (targetGui != null)
            {
                // Replaces the extended distance set by SwitchToContainer with a fixed 4.0,
                // whether or not a switch happened.
                targetGui.m_autoCloseDistance = 4.0f;

                if (s_gridScaled)
                {
                    InventoryGrid grid = (InventoryGrid)containerGridField.GetValue(targetGui);
                    if (grid != null && grid.m_gridRoot != null)
                    {
                        grid.m_gridRoot.localScale = Vector3.one;
                        grid.m_gridRoot.anchoredPosition = Vector2.zero;
                    }
                    s_gridScaled = false;
                }
            }
        }

        /// <summary>
        /// Shrinks and shifts the container grid only when it is at least 4 rows tall or 8 columns
        /// wide, leaving room for the injected buttons and labels. A width of 8 gives scale 0.85
        /// and offset (38, -14). A width of 6 with height 4 gives scale 0.88 and offset (20, -14).
        /// Smaller grids are left alone and s_gridScaled stays unchanged. The values are absolute,
        /// so repeated calls do not compound.
        /// </summary>
        public static void EnforceGridTransform(InventoryGui gui)
        {
            if (gui == null) return;
            InventoryGrid grid = (InventoryGrid)containerGridField.GetValue(gui);
            if (grid == null || grid.m_gridRoot == null) return;

            int width = (int)gridWidthField.GetValue(grid);
            int height = (int)gridHeightField.GetValue(grid);

            if (height >= 4 || width >= 8)
            {
                float scale = (width >= 8) ? 0.85f : 0.88f;
                float gridX = (width >= 8) ? 38.0f : 20.0f;
                float gridY = -14f;

                grid.m_gridRoot.localScale = new Vector3(scale, scale, 1f);
                grid.m_gridRoot.anchoredPosition = new Vector2(gridX, gridY);
                s_gridScaled = true;
            }
        }

        /// <summary>
        /// Runs on every change to the open chest's inventory, but only while a stand is active. It
        /// first refreshes the stand's displayed gear and then re-evaluates the misplaced-item
        /// highlights.
        /// </summary>
        private static void OnInventoryChanged()
        {
            if (activeStand != null)
            {
                ArmorGalleryRotator rotator = activeStand.GetComponent<ArmorGalleryRotator>();
                if (rotator != null)
                {
                    rotator.UpdateStandVisualsFromActiveRow();
                }

                if (InventoryGui.instance != null && activeContainer != null)
                {
                    UpdateMisplacedSlotHighlights(InventoryGui.instance, activeContainer);
                }
            }
        }

        /// <summary>
        /// Rejects inventories narrower than 5 columns, and containers whose lowercased object name
        /// contains "private" or "personal". A container with no inventory skips the width test.
        /// The method checks the registered rotators first and returns the first one that reports
        /// this chest as linked. Otherwise it searches colliders within the link distance plus 2
        /// (for example 12 for a link distance of 10), walking up from each collider to an
        /// ArmorStand, and returns the first stand whose rotator claims the chest. If nothing
        /// matches, it returns null.
        /// </summary>
        public static ArmorStand GetLinkedArmorStand(Container container)
        {
            if (container == null) return null;
            if (container.GetInventory() != null && container.GetInventory().GetWidth() < 5) return null;

            string containerName = container.name.ToLower();
            if (containerName.Contains("private") || containerName.Contains("personal")) return null;

            foreach (ArmorGalleryRotator rot in ArmorGalleryRotator.s_allRotators)
            {
                if (rot != null && rot.m_stand != null && rot.IsChestLinked(container))
                {
                    return rot.m_stand;
                }
            }

            float searchRadius = ArmorGalleryPlugin.configMaxLinkDistance.Value + 2f;
            Collider[] colliders = Physics.OverlapSphere(container.transform.position, searchRadius);
            foreach (var c in colliders)
            {
                ArmorStand stand = c.GetComponentInParent<ArmorStand>();
                if (stand != null)
                {
                    ArmorGalleryRotator rotator = stand.GetComponent<ArmorGalleryRotator>();
                    if (rotator != null && rotator.IsChestLinked(container))
                    {
                        return stand;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the slot GameObject held in the element's m_go field. It returns null for an
        /// out-of-range index, a null element, or an element type without that field.
        /// </summary>
        private static GameObject GetSlotGameObject(IList elements, int index)
        {
            if (elements == null || index < 0 || index >= elements.Count) return null;

            object element = elements[index];
            if (element == null) return null;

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
        /// The object is created inactive and activated only after the font is set, so the text
        /// component's first enable already uses the chosen font. Parenting with worldPositionStays
        /// false keeps the new RectTransform in the parent's local layout.
        /// </summary>
        private static TextMeshProUGUI CreateTMPText(Transform parent, string name, TMP_FontAsset font)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                tmp.font = font;
            }
            go.SetActive(true);
            return tmp;
        }

        /// <summary>
        /// Builds all overlays onto the slot objects of the current grid. Slots are addressed
        /// row-major, so cell (x, y) is index y * width + x. The method does nothing when a
        /// complete, undestroyed set already exists, and otherwise clears any partial set first. It
        /// also gives up silently if the grid, the gui's container panel, or an element list
        /// covering every cell is missing.
        /// </summary>
        public static void InjectUI(InventoryGui gui, Container container)
        {
            if (HasValidUIElements()) return;
            ClearUIElements();

            InventoryGrid grid = (InventoryGrid)containerGridField.GetValue(gui);
            if (grid == null || gui.m_container == null) return;

            int width = (int)gridWidthField.GetValue(grid);
            int height = (int)gridHeightField.GetValue(grid);
            IList elements = elementsField != null ? (IList)elementsField.GetValue(grid) : null;
            if (elements == null || elements.Count < width * height) return;

            if (height >= 4 || width >= 8)
            {
                EnforceGridTransform(gui);
            }

            // Borrows the font of the container's name label so that injected text matches it. A
            // null font leaves the text component's own default in place.
            TMP_FontAsset font = gui.m_containerName != null ? gui.m_containerName.font : null;

            ArmorGalleryRotator rotator = activeStand != null ? activeStand.GetComponent<ArmorGalleryRotator>() : null;
            // Without a rotator, the list holds only this chest. Navigation then stays hidden and
            // row numbering starts at 1.
            List<Container> linkedChests = rotator != null ? rotator.GetLinkedChests() : new List<Container> { container };

            // Calculate set range and current index
            int currentIndex = linkedChests.IndexOf(container);
            // A chest missing from the list is treated as the first one.
            if (currentIndex < 0) currentIndex = 0;
            // Rows continue numbering across linked chests. firstSet is 1 plus the heights of all
            // earlier chests, and null chests or inventories add 0. For example, with two chests
            // of height 4 and the second one open, firstSet is 5 and its rows read Set 5 to Set 8.
            int firstSet = 1;
            for (int c = 0; c < currentIndex; c++)
            {
                if (linkedChests[c] != null && linkedChests[c].GetInventory() != null)
                {
                    firstSet += linkedChests[c].GetInventory().GetHeight();
                }
            }

            // 1. POSE & STANCE CONTROL BUTTONS
            // Attach to the first cell of the last row
            int bottomLeftIndex = (height - 1) * width;
            // For a 6-wide, 4-tall grid, this is cell 18, the left end of the bottom row.
            GameObject bottomLeftSlot = GetSlotGameObject(elements, bottomLeftIndex);
            // Pose and stance buttons need a rotator. Without one, only navigation, labels, Equip
            // buttons and highlights are built.
            if (bottomLeftSlot != null && activeStand != null && rotator != null)
            {
                // Pose button
                GameObject poseBtnGo = new GameObject("AG_PoseBtn", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                poseBtnGo.transform.SetParent(bottomLeftSlot.transform, false);
                RectTransform poseRect = poseBtnGo.GetComponent<RectTransform>();
                poseRect.anchorMin = new Vector2(0.5f, 0.5f);
                poseRect.anchorMax = new Vector2(0.5f, 0.5f);
                // With a top-left pivot on the slot's centre, an offset of (-36, -38) hangs the
                // button below and left of that centre. The stance button at x = 52 starts 88
                // units to the right, which leaves a 6-unit gap after this 82-wide button.
                poseRect.pivot = new Vector2(0f, 1f);
                poseRect.anchoredPosition = new Vector2(-36f, -38f);
                poseRect.sizeDelta = new Vector2(82f, 26f);
                Image poseBg = poseBtnGo.GetComponent<Image>();
                poseBg.color = new Color(0.12f, 0.12f, 0.12f, 0.95f);

                TextMeshProUGUI poseBtnText = CreateTMPText(poseBtnGo.transform, "Text", font);
                RectTransform poseTextRect = poseBtnText.rectTransform;
                poseTextRect.anchorMin = Vector2.zero;
                poseTextRect.anchorMax = Vector2.one;
                poseTextRect.offsetMin = Vector2.zero;
                poseTextRect.offsetMax = Vector2.zero;
                // The pose index is shown one-based, so the first pose reads "Pose 1/N".
                poseBtnText.text = $"Pose {rotator.GetCurrentPose() + 1}/{rotator.GetMaxPoses()}";
                poseBtnText.fontSize = 11.5f;
                poseBtnText.alignment = TextAlignmentOptions.Center;
                poseBtnText.color = new Color(1f, 0.85f, 0.3f, 1f);
                poseBtnText.raycastTarget = false;

                Button poseBtn = poseBtnGo.GetComponent<Button>();
                // The closure captures the rotator and this label, so each click cycles the pose
                // and then rewrites the label from the rotator's new state.
                poseBtn.onClick.AddListener(() =>
                {
                    rotator.CyclePose();
                    poseBtnText.text = $"Pose {rotator.GetCurrentPose() + 1}/{rotator.GetMaxPoses()}";
                });

                poseBtnGo.SetActive(true);
                uiElements.Add(poseBtnGo);

                // Stance button
                GameObject stanceBtnGo = new GameObject("AG_StanceBtn", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                stanceBtnGo.transform.SetParent(bottomLeftSlot.transform, false);
                RectTransform stanceRect = stanceBtnGo.GetComponent<RectTransform>();
                stanceRect.anchorMin = new Vector2(0.5f, 0.5f);
                stanceRect.anchorMax = new Vector2(0.5f, 0.5f);
                stanceRect.pivot = new Vector2(0f, 1f);
                stanceRect.anchoredPosition = new Vector2(52f, -38f);
                stanceRect.sizeDelta = new Vector2(82f, 26f);
                Image stanceBg = stanceBtnGo.GetComponent<Image>();
                stanceBg.color = new Color(0.12f, 0.12f, 0.12f, 0.95f);

                TextMeshProUGUI stanceBtnText = CreateTMPText(stanceBtnGo.transform, "Text", font);
                RectTransform stanceTextRect = stanceBtnText.rectTransform;
                stanceTextRect.anchorMin = Vector2.zero;
                stanceTextRect.anchorMax = Vector2.one;
                stanceTextRect.offsetMin = Vector2.zero;
                stanceTextRect.offsetMax = Vector2.zero;
                // The label reflects the rotator's weapon state at build time. The click handler
                // rewrites it after each toggle.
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

            // 2. NEXT/PREV CHEST NAVIGATION free slot placement
            if (linkedChests.Count > 1)
            {
                // The bottom-right cell, for example 23 in a 6-by-4 grid.
                int nextSlotIdx = (height - 1) * width + (width - 1);
                GameObject nextSlot = GetSlotGameObject(elements, nextSlotIdx);

                if (nextSlot != null)
                {
                    // Next button
                    GameObject nextBtnGo = new GameObject("AG_NextChestBtn", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                    nextBtnGo.transform.SetParent(nextSlot.transform, false);
                    RectTransform nextRect = nextBtnGo.GetComponent<RectTransform>();
                    nextRect.anchorMin = new Vector2(0.5f, 0.5f);
                    nextRect.anchorMax = new Vector2(0.5f, 0.5f);
                    // A top-right pivot makes this button extend leftward from x = 36. The prev
                    // button's right edge at -52 then sits 6 units left of this one's 82-wide
                    // span, and the page label's right edge at -140 sits 6 units left of the prev
                    // button.
                    nextRect.pivot = new Vector2(1f, 1f);
                    nextRect.anchoredPosition = new Vector2(36f, -38f);
                    nextRect.sizeDelta = new Vector2(82f, 26f);
                    Image nextBg = nextBtnGo.GetComponent<Image>();
                    // On the last chest, the button is drawn faded, made non-interactable and
                    // given no listener.
                    bool nextActive = currentIndex < linkedChests.Count - 1;
                    nextBg.color = nextActive ? new Color(0.12f, 0.12f, 0.12f, 0.95f) : new Color(0.12f, 0.12f, 0.12f, 0.4f);

                    TextMeshProUGUI nextBtnText = CreateTMPText(nextBtnGo.transform, "Text", font);
                    RectTransform nextTextRect = nextBtnText.rectTransform;
                    nextTextRect.anchorMin = Vector2.zero;
                    nextTextRect.anchorMax = Vector2.one;
                    nextTextRect.offsetMin = Vector2.zero;
                    nextTextRect.offsetMax = Vector2.zero;
                    // The label shows the configured next-chest key from the config entry.
                    nextBtnText.text = $"Next ({ArmorGalleryPlugin.configNextChestKey.Value}) >";
                    nextBtnText.fontSize = 11f;
                    nextBtnText.alignment = TextAlignmentOptions.Center;
                    nextBtnText.color = nextActive ? new Color(1f, 0.85f, 0.3f, 1f) : new Color(0.6f, 0.6f, 0.6f, 0.5f);
                    nextBtnText.raycastTarget = false;

                    Button nextBtn = nextBtnGo.GetComponent<Button>();
                    nextBtn.interactable = nextActive;
                    if (nextActive)
                    {
                        // The target index is copied into a local at build time. Every click
                        // rebuilds the whole overlay through SwitchToContainer, so this index is
                        // never stale for the page it was built on.
                        int targetIdx = currentIndex + 1;
                        nextBtn.onClick.AddListener(() =>
                        {
                            SwitchToContainer(gui, linkedChests[targetIdx]);
                        });
                    }
                    nextBtnGo.SetActive(true);
                    uiElements.Add(nextBtnGo);

                    // Prev button
                    GameObject prevBtnGo = new GameObject("AG_PrevChestBtn", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                    prevBtnGo.transform.SetParent(nextSlot.transform, false);
                    RectTransform prevRect = prevBtnGo.GetComponent<RectTransform>();
                    prevRect.anchorMin = new Vector2(0.5f, 0.5f);
                    prevRect.anchorMax = new Vector2(0.5f, 0.5f);
                    prevRect.pivot = new Vector2(1f, 1f);
                    prevRect.anchoredPosition = new Vector2(-52f, -38f);
                    prevRect.sizeDelta = new Vector2(82f, 26f);
                    Image prevBg = prevBtnGo.GetComponent<Image>();
                    // Disabled on the first chest, the mirror of the next button's rule.
                    bool prevActive = currentIndex > 0;
                    prevBg.color = prevActive ? new Color(0.12f, 0.12f, 0.12f, 0.95f) : new Color(0.12f, 0.12f, 0.12f, 0.4f);

                    TextMeshProUGUI prevBtnText = CreateTMPText(prevBtnGo.transform, "Text", font);
                    RectTransform prevTextRect = prevBtnText.rectTransform;
                    prevTextRect.anchorMin = Vector2.zero;
                    prevTextRect.anchorMax = Vector2.one;
                    prevTextRect.offsetMin = Vector2.zero;
                    prevTextRect.offsetMax = Vector2.zero;
                    prevBtnText.text = $"< Prev ({ArmorGalleryPlugin.configPrevChestKey.Value})";
                    prevBtnText.fontSize = 11f;
                    prevBtnText.alignment = TextAlignmentOptions.Center;
                    prevBtnText.color = prevActive ? new Color(1f, 0.85f, 0.3f, 1f) : new Color(0.6f, 0.6f, 0.6f, 0.5f);
                    prevBtnText.raycastTarget = false;

                    Button prevBtn = prevBtnGo.GetComponent<Button>();
                    prevBtn.interactable = prevActive;
                    if (prevActive)
                    {
                        int targetIdx = currentIndex - 1;
                        prevBtn.onClick.AddListener(() =>
                        {
                            SwitchToContainer(gui, linkedChests[targetIdx]);
                        });
                    }
                    prevBtnGo.SetActive(true);
                    uiElements.Add(prevBtnGo);

                    // Page indicator text
                    TextMeshProUGUI pageLabel = CreateTMPText(nextSlot.transform, "AG_PageLabel", font);
                    RectTransform pageLabelRect = pageLabel.rectTransform;
                    pageLabelRect.anchorMin = new Vector2(0.5f, 0.5f);
                    pageLabelRect.anchorMax = new Vector2(0.5f, 0.5f);
                    pageLabelRect.pivot = new Vector2(1f, 1f);
                    pageLabelRect.anchoredPosition = new Vector2(-140f, -38f);
                    pageLabelRect.sizeDelta = new Vector2(74f, 26f);
                    // One-based, so the second of three chests reads "Chest 2/3".
                    pageLabel.text = $"Chest {currentIndex + 1}/{linkedChests.Count}";
                    pageLabel.fontSize = 11.5f;
                    pageLabel.alignment = TextAlignmentOptions.Right;
                    pageLabel.color = Color.white;
                    pageLabel.raycastTarget = false;

                    uiElements.Add(pageLabel.gameObject);
                }
            }

            // 3. CELL HEADERS & INSET LABELS
            string[] headerNames = { "Head", "Chest", "Legs", "Shield", "Weapon", "Cape" };
            for (int x = 0; x < width; x++)
            {
                GameObject colGo = GetSlotGameObject(elements, x);
                if (colGo == null) continue;

                string titleName = (x < headerNames.Length) ? headerNames[x] : "Extra";
                Color titleColor = (x < headerNames.Length) ? new Color(1f, 0.85f, 0.3f, 1f) : new Color(0.72f, 0.72f, 0.72f, 0.9f);
                
                TextMeshProUGUI headerTMP = CreateTMPText(colGo.transform, "AG_Header_" + titleName, font);
                RectTransform headerRect = headerTMP.rectTransform;
                headerRect.anchorMin = new Vector2(0.5f, 0.5f);
                headerRect.anchorMax = new Vector2(0.5f, 0.5f);
                headerRect.pivot = new Vector2(0.5f, 0.5f);
                headerRect.anchoredPosition = new Vector2(0f, 36f);
                headerRect.sizeDelta = new Vector2(60f, 16f);
                headerTMP.text = titleName;
                headerTMP.fontSize = 12f;
                headerTMP.alignment = TextAlignmentOptions.Center;
                headerTMP.color = titleColor;
                headerTMP.overflowMode = TextOverflowModes.Overflow;
                headerTMP.textWrappingMode = TextWrappingModes.NoWrap;
                headerTMP.raycastTarget = false;
                uiElements.Add(headerTMP.gameObject);
            }

            // Each row gets a "Set" label to the left of its first cell and an Equip button to the
            // right of its last cell.
            for (int y = 0; y < height; y++)
            {
                int c0Index = y * width;
                GameObject col0Go = GetSlotGameObject(elements, c0Index);
                if (col0Go != null)
                {
                    TextMeshProUGUI labelTMP = CreateTMPText(col0Go.transform, "AG_Label_" + y, font);
                    RectTransform labelRect = labelTMP.rectTransform;
                    labelRect.anchorMin = new Vector2(0.5f, 0.5f);
                    labelRect.anchorMax = new Vector2(0.5f, 0.5f);
                    labelRect.pivot = new Vector2(1f, 0.5f);
                    labelRect.anchoredPosition = new Vector2(-36f, 0f);
                    labelRect.sizeDelta = new Vector2(46f, 20f);
                    labelTMP.text = "Set " + (firstSet + y);
                    labelTMP.fontSize = 11f;
                    labelTMP.alignment = TextAlignmentOptions.Right;
                    labelTMP.color = Color.white;
                    labelTMP.raycastTarget = false;
                    uiElements.Add(labelTMP.gameObject);
                }

                // The last cell of row y, for example 17 for row 2 of a 6-wide grid.
                int equipSlotIdx = y * width + (width - 1);
                GameObject equipSlotGo = GetSlotGameObject(elements, equipSlotIdx);
                if (equipSlotGo != null)
                {
                    GameObject equipBtnGo = new GameObject("AG_EquipBtn_" + y, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                    equipBtnGo.transform.SetParent(equipSlotGo.transform, false);
                    RectTransform eqRect = equipBtnGo.GetComponent<RectTransform>();
                    eqRect.anchorMin = new Vector2(0.5f, 0.5f);
                    eqRect.anchorMax = new Vector2(0.5f, 0.5f);
                    eqRect.pivot = new Vector2(0f, 0.5f);
                    eqRect.anchoredPosition = new Vector2(36f, 0f);
                    eqRect.sizeDelta = new Vector2(54f, 26f);
                    Image eqBg = equipBtnGo.GetComponent<Image>();
                    eqBg.color = new Color(0.12f, 0.12f, 0.12f, 0.9f);

                    TextMeshProUGUI btnText = CreateTMPText(equipBtnGo.transform, "Text", font);
                    RectTransform btnTextRect = btnText.GetComponent<RectTransform>();
                    btnTextRect.anchorMin = Vector2.zero;
                    btnTextRect.anchorMax = Vector2.one;
                    btnTextRect.offsetMin = Vector2.zero;
                    btnTextRect.offsetMax = Vector2.zero;
                    btnText.text = "Equip";
                    btnText.fontSize = 11f;
                    btnText.alignment = TextAlignmentOptions.Center;
                    btnText.color = new Color(1f, 0.85f, 0.3f, 1f);
                    btnText.raycastTarget = false;

                    Button btn = equipBtnGo.GetComponent<Button>();
                    int rowCapture = y;
                    // rowCapture gives each button its own row, because y itself changes across
                    // iterations. The container is captured, while activeStand is read when the
                    // button is clicked.
                    btn.onClick.AddListener(() => EquipRow(container, activeStand, rowCapture));
                    equipBtnGo.SetActive(true);
                    uiElements.Add(equipBtnGo);
                }
            }

            // Runs once at the end of the build so that the overlays start out matching the
            // chest's current contents.
            UpdateMisplacedSlotHighlights(gui, container);
        }

        /// <summary>
        /// For each cell, the method reuses any glow and badge already under the slot, found by
        /// name, or creates them on first need. It then shows or hides them depending on whether
        /// the item fails the slot check for its column. New objects go into uiElements, so
        /// ClearUIElements removes them along with the rest of the overlay.
        /// </summary>
        public static void UpdateMisplacedSlotHighlights(InventoryGui gui, Container container)
        {
            if (gui == null || container == null || activeStand == null) return;
            InventoryGrid grid = (InventoryGrid)containerGridField.GetValue(gui);
            if (grid == null) return;

            int width = (int)gridWidthField.GetValue(grid);
            int height = (int)gridHeightField.GetValue(grid);
            IList elements = elementsField != null ? (IList)elementsField.GetValue(grid) : null;
            if (elements == null || elements.Count < width * height) return;

            Inventory inv = container.GetInventory();
            if (inv == null) return;

            TMP_FontAsset font = gui.m_containerName != null ? gui.m_containerName.font : null;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int slotIdx = y * width + x;
                    GameObject colGo = GetSlotGameObject(elements, slotIdx);
                    if (colGo == null) continue;

                    Transform glowOverlay = colGo.transform.Find("AG_MisplacedGlow");
                    Transform badge = colGo.transform.Find("AG_MisplacedBadge");

                    // Columns 6 and beyond are never flagged, matching the six named headers.
                    bool isEquippableColumn = x < 6;
                    ItemDrop.ItemData item = inv.GetItemAt(x, y);
                    // Empty cells are never flagged. Validity is judged by column index alone, so
                    // every row uses the same rule.
                    bool isMisplaced = isEquippableColumn && item != null && !InventoryGrid_DropItem_Patch.IsItemValidForSlot(x, item, null, -1);

                    if (isMisplaced)
                    {
                        // Create or show glow overlay
                        if (glowOverlay == null)
                        {
                            GameObject overlayGo = new GameObject("AG_MisplacedGlow", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                            overlayGo.transform.SetParent(colGo.transform, false);
                            RectTransform overlayRect = overlayGo.GetComponent<RectTransform>();
                            overlayRect.anchorMin = Vector2.zero;
                            overlayRect.anchorMax = Vector2.one;
                            overlayRect.offsetMin = Vector2.zero;
                            overlayRect.offsetMax = Vector2.zero;
                            Image overlayImg = overlayGo.GetComponent<Image>();
                            overlayImg.color = new Color(1f, 0.55f, 0f, 0.35f); // Warning orange
                            overlayImg.raycastTarget = false;
                            glowOverlay = overlayGo.transform;
                            uiElements.Add(overlayGo);
                        }
                        glowOverlay.gameObject.SetActive(true);

                        // Create or show badge
                        if (badge == null)
                        {
                            GameObject badgeGo = new GameObject("AG_MisplacedBadge", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                            badgeGo.transform.SetParent(colGo.transform, false);
                            RectTransform badgeRect = badgeGo.GetComponent<RectTransform>();
                            badgeRect.anchorMin = new Vector2(1f, 1f);
                            badgeRect.anchorMax = new Vector2(1f, 1f);
                            badgeRect.pivot = new Vector2(1f, 1f);
                            badgeRect.anchoredPosition = new Vector2(-2f, -2f);
                            badgeRect.sizeDelta = new Vector2(18f, 18f);
                            Image badgeBg = badgeGo.GetComponent<Image>();
                            badgeBg.color = new Color(0.95f, 0.6f, 0.05f, 0.95f); // Yellow/orange badge
                            badgeBg.raycastTarget = false;

                            // Warning symbol
                            TextMeshProUGUI warnText = CreateTMPText(badgeGo.transform, "AG_WarningText", font);
                            RectTransform warnRect = warnText.rectTransform;
                            warnRect.anchorMin = Vector2.zero;
                            warnRect.anchorMax = Vector2.one;
                            warnRect.offsetMin = Vector2.zero;
                            warnRect.offsetMax = Vector2.zero;
                            warnText.text = "!";
                            warnText.fontSize = 13f;
                            warnText.fontStyle = FontStyles.Bold;
                            warnText.alignment = TextAlignmentOptions.Center;
                            warnText.color = new Color(0.1f, 0.1f, 0.1f, 1f);
                            warnText.raycastTarget = false;

                            badge = badgeGo.transform;
                            uiElements.Add(badgeGo);
                        }
                        badge.gameObject.SetActive(true);
                    }
                    else
                    {
                        // Hide highlight glow and badge if slot is valid or empty
                        if (glowOverlay != null) glowOverlay.gameObject.SetActive(false);
                        if (badge != null) badge.gameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps one row of the chest with what the player wears, column by column. It covers as
        /// many columns as both the stand's slot count and the chest width allow. A column is
        /// skipped when both sides are empty, or when the chest item is not valid for that column.
        /// A column where only the player has an item is also left unchanged: the worn item stays
        /// equipped.
        /// </summary>
        private static void EquipRow(Container container, ArmorStand stand, int row)
        {
            if (Player.m_localPlayer == null || container == null || stand == null) return;

            Inventory chestInv = container.GetInventory();
            Inventory playerInv = Player.m_localPlayer.GetInventory();
            if (chestInv == null || playerInv == null) return;

            int width = chestInv.GetWidth();
            int count = Math.Min(stand.m_slots.Count, width);

            for (int x = 0; x < count; x++)
            {
                ItemDrop.ItemData chestItem = chestInv.GetItemAt(x, row);
                // The column-to-equipment mapping lives in GetPlayerEquippedItemForSlot.
                ItemDrop.ItemData playerEquipped = GetPlayerEquippedItemForSlot(x);

                if (chestItem == null && playerEquipped == null) continue;

                if (chestItem != null && !InventoryGrid_DropItem_Patch.IsItemValidForSlot(x, chestItem, null, -1)) continue;

                if (chestItem != null && playerEquipped != null)
                {
                    Player.m_localPlayer.UnequipItem(playerEquipped);
                    // The worn item's grid position is saved before removal, so the chest item can
                    // take over exactly that cell in the player's inventory.
                    Vector2i pos = playerEquipped.m_gridPos;
                    playerInv.RemoveItem(playerEquipped);
                    // Both items are removed before either is added, so neither target cell is
                    // still occupied when the other item is placed there.
                    chestInv.RemoveItem(chestItem);

                    playerEquipped.m_gridPos = new Vector2i(x, row);
                    chestInv.AddItem(playerEquipped, new Vector2i(x, row));

                    chestItem.m_gridPos = pos;
                    playerInv.AddItem(chestItem, pos);
                    Player.m_localPlayer.EquipItem(chestItem);
                }
                else if (chestItem != null && playerEquipped == null)
                {
                    chestInv.RemoveItem(chestItem);
                    // This add has no position, so the item goes wherever the player's inventory
                    // has room. If it fails, the item is put back into its original chest cell and
                    // the player is told the inventory is full.
                    if (playerInv.AddItem(chestItem))
                    {
                        Player.m_localPlayer.EquipItem(chestItem);
                    }
                    else
                    {
                        chestItem.m_gridPos = new Vector2i(x, row);
                        chestInv.AddItem(chestItem, new Vector2i(x, row));
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Inventory full!");
                    }
                }
            }

            // Change events are raised once after the whole row is processed, not per item. While
            // this chest is open, the chest's handler includes OnInventoryChanged, which refreshes
            // highlights and the stand.
            if (chestInv.m_onChanged != null)
            {
                chestInv.m_onChanged.Invoke();
            }
            if (playerInv.m_onChanged != null)
            {
                playerInv.m_onChanged.Invoke();
            }

            // The stand is refreshed directly as well, so its visuals update even when no change
            // handler is attached to this chest.
            ArmorGalleryRotator rot = stand.GetComponent<ArmorGalleryRotator>();
            if (rot != null)
            {
                rot.UpdateStandVisualsFromActiveRow();
            }
        }

        /// <summary>
        /// Private hand-slot fields on the character, read only by the shield and weapon cases
        /// below.
        /// </summary>
        private static FieldInfo rightItemField = typeof(Humanoid).GetField("m_rightItem", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo leftItemField = typeof(Humanoid).GetField("m_leftItem", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Returns the first equipped item in inventory order that matches the column. Column 0 is
        /// helmet, 1 is chest armour, 2 is legs, 3 is a shield or whatever the left hand holds, 4
        /// is the right-hand item and 5 is shoulder gear. Any other index returns null.
        /// </summary>
        private static ItemDrop.ItemData GetPlayerEquippedItemForSlot(int slotIndex)
        {
            if (Player.m_localPlayer == null) return null;
            Inventory inv = Player.m_localPlayer.GetInventory();
            if (inv == null) return null;

            foreach (var item in inv.GetAllItems())
            {
                if (!item.m_equipped) continue;
                switch (slotIndex)
                {
                    case 0: if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet) return item; break;
                    case 1: if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) return item; break;
                    case 2: if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs) return item; break;
                    case 3: if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || (leftItemField != null && item == (ItemDrop.ItemData)leftItemField.GetValue(Player.m_localPlayer))) return item; break;
                    case 4: if (rightItemField != null && item == (ItemDrop.ItemData)rightItemField.GetValue(Player.m_localPlayer)) return item; break;
                    case 5: if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) return item; break;
                }
            }
            return null;
        }
    }
}
