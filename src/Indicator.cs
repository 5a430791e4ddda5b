/*
 * Builds and maintains a status text on the game's HUD by cloning an existing HUD text object,
 * then restyling the clone. TryCreate finds a template through HudScan, removes clones left by
 * earlier runs, and instantiates the new clone under the inventory root or the stable HUD root. It
 * then switches off every behaviour on the clone except its text, removes clipping from its
 * material and places it through Anchors. ApplyOutline later replaces that material with a copy of
 * a weapon-list text's material, and SafetyColor supplies each state's colour from config. The
 * state is static and shared with HudScan, Chip and Anchors.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeaponSafety
{
    internal static class Indicator
    {
        /// <summary>
        /// The live clone and its text component. Both are cleared at the start of TryCreate and
        /// set only when creation succeeds, so a null pair means no indicator exists.
        /// </summary>
        internal static GameObject _root;
        internal static TMP_Text _text;
        /// <summary>
        /// Set the first time the missing-template warning is written, so later retries do not
        /// repeat it.
        /// </summary>
        internal static bool _loggedNoTemplate;
        internal static bool _loggedError;
        internal static bool _loggedTypedFail;
        internal static bool _loggedApplied;
        /// <summary>
        /// Unscaled time before which creation should not be attempted again; RetryLater sets it.
        /// </summary>
        internal static float _nextRetry;
        /// <summary>
        /// Set on the first hidden-HUD message, so retries while the HUD stays hidden log it only
        /// once.
        /// </summary>
        internal static bool _loggedHudHidden;
        internal static bool _loggedParentOff;
        /// <summary>
        /// Cleared on each creation, right before the clone's behaviours are switched off.
        /// </summary>
        internal static bool _scriptsReenabled;
        /// <summary>
        /// Sentinel with every component at -1, outside the usual 0..1 range, so it differs from
        /// any real colour. TryCreate resets it on each new clone.
        /// </summary>
        internal static Color _lastColor = new Color(-1, -1, -1, -1);
        internal static string _templateOrigin = "none";
        internal static bool _lastWielded = true;
        /// <summary>
        /// Last config text parsed for each state. Starting at "\0" makes the first SafetyColor
        /// call see a difference and parse the configured text.
        /// </summary>
        internal static string _colorOnTxt = "\0";
        internal static string _colorOffTxt = "\0";
        /// <summary>
        /// Parsed colours, which are also the fallbacks when the config text is empty or invalid.
        /// 0.72 is about 184/255, matching the B8B8B8FF config default.
        /// </summary>
        internal static Color _colorOn = new Color(0.72f, 0.72f, 0.72f, 1f);
        internal static Color _colorOff = Color.white;

        /// <summary>
        /// Returns the colour for the requested state and re-parses the config text only when it
        /// differs, ignoring case, from the last text seen. Changing ColorOn from B8B8B8FF to
        /// b8b8b8ff parses nothing; changing it to 00FF00 parses to green and caches that. An
        /// invalid new text keeps the old colour but is still recorded, so it is not parsed or
        /// logged again until it changes.
        /// </summary>
        internal static Color SafetyColor(bool safetyOn)
        {
            if (safetyOn)
            {
                string cfg = ModConfig.ColorOn.Value ?? "";
                if (!string.Equals(cfg, _colorOnTxt, StringComparison.OrdinalIgnoreCase))
                {
                    _colorOnTxt = cfg;
                    _colorOn = ParseHexColor(cfg, _colorOn, "Colours/ColorOn");
                }

                return _colorOn;
            }

            string cfgOff = ModConfig.ColorOff.Value ?? "";
            if (!string.Equals(cfgOff, _colorOffTxt, StringComparison.OrdinalIgnoreCase))
            {
                _colorOffTxt = cfgOff;
                _colorOff = ParseHexColor(cfgOff, _colorOff, "Colours/ColorOff");
            }

            return _colorOff;
        }

        /// <summary>
        /// Trims the text, prefixes '#' when absent, then uses Unity's HTML colour parser, which
        /// accepts forms such as #RRGGBB and #RRGGBBAA. B8B8B8 becomes #B8B8B8 with alpha 1. Empty
        /// text after trimming, or a failed parse, returns previous unchanged. Every outcome is
        /// logged with the label passed in which.
        /// </summary>
        internal static Color ParseHexColor(string txt, Color previous, string which)
        {
            string s = (txt ?? "").Trim();
            if (s.Length == 0)
            {
                WeaponSafetyGUI.LogInfo($"[color] {which} empty: keeping " +
                    $"#{ColorUtility.ToHtmlStringRGBA(previous)}.");
                return previous;
            }

            if (s[0] != '#') s = "#" + s;
            if (ColorUtility.TryParseHtmlString(s, out Color c))
            {
                WeaponSafetyGUI.LogInfo($"[color] {which} = {s.ToUpperInvariant()}.");
                return c;
            }

            WeaponSafetyGUI.LogInfo($"[color] {which}='{txt}' is not valid hex (use RRGGBB or " +
                $"RRGGBBAA): keeping #{ColorUtility.ToHtmlStringRGBA(previous)}.");
            return previous;
        }

        /// <summary>
        /// True only when the indicator exists and its MeshFilter holds a mesh with at least one
        /// vertex, meaning text geometry has been generated. A clone without a MeshFilter gives
        /// false.
        /// </summary>
        internal static bool HasMesh()
        {
            if (_root == null) return false;
            MeshFilter mf = _root.GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0;
        }

        /// <summary>
        /// Makes one attempt to create the indicator and reports success. The order matters. The
        /// stable root's visibility is checked first, then the template is found. Old clones are
        /// removed before the new one is instantiated, and its behaviours are disabled before its
        /// material and text are touched. Most failure paths call RetryLater; the early GUI checks
        /// and a clone without a text component return false without touching the retry time.
        /// </summary>
        internal static bool TryCreate()
        {
            // Cleared first so a failed attempt leaves no reference to an earlier clone.
            _root = null;
            _text = null;

            if (GuiManager.Current == null)
                return false;
            PlayerGuiLayer layer = GuiManager.PlayerLayer;
            if (layer == null)
                return false;

            Transform stable = HudScan.FindStableRoot(layer);
            // Stored even when creation fails further down.
            HudScan._stableHudRoot = stable;
            // While the stable root is inactive in the hierarchy, nothing is created and another
            // attempt is scheduled one second out.
            if (stable != null && !stable.gameObject.activeInHierarchy)
            {
                if (!_loggedHudHidden)
                {
                    _loggedHudHidden = true;
                    WeaponSafetyGUI.LogInfo(
                        "[WeaponSafety] HUD hidden: indicator paused (it comes back on its own when the HUD reappears).");
                }

                RetryLater();
                return false;
            }

            // hudReport is used only in the warning below when no template is found.
            TMP_Text template = HudScan.FindTemplate(layer, out string hudReport);
            if (template == null)
            {
                RetryLater();
                if (!_loggedNoTemplate)
                {
                    _loggedNoTemplate = true;
                    HudLog.Warning(
                        "[WeaponSafety] No HUD text found to clone. Enable Tuning/DebugTemplates and check the log to pick one with Tuning/Template.\n" +
                        hudReport);
                }

                return false;
            }

            Transform tplParent = template.transform.parent;
            // With neither a template parent nor a stable root, there is nowhere to put the clone.
            if (tplParent == null && stable == null)
            {
                RetryLater();
                return false;
            }

            // The host is the template's inventory root when one exists, otherwise the stable
            // root. It can be null only when the template has a parent.
            HudScan._inventoryRoot = HudScan.InventoryRootOf(template.transform);
            Transform host = HudScan._inventoryRoot != null ? HudScan._inventoryRoot : stable;

            // Sweep the leftovers from earlier creations BEFORE
            // cloning: a duplicate at the same anchor stacks on top
            // and visibly fattens the text.
            if (host != null)
                for (int k = host.childCount - 1; k >= 0; k--)
                {
                    // Only the indicator and its background chip are removed, matched by name;
                    // every other child is left alone.
                    Transform ch = host.GetChild(k);
                    if (ch.name != "WeaponSafety_Status" && ch.name != "WeaponSafety_Fondo")
                        continue;
                    if (ch.name == "WeaponSafety_Fondo")
                    {
                        // Nulling the chip reference and zeroing its search time lets the chip be
                        // looked up again straight away, instead of keeping a destroyed object.
                        Chip._chip = null;
                        Chip._nextChipSearch = 0f;
                    }
                    UnityEngine.Object.Destroy(ch.gameObject);
                }

            // If the template has a parent we use it: the clone inherits its
            // position and hierarchy.
            GameObject clone = tplParent != null
                ? UnityEngine.Object.Instantiate(template.gameObject, tplParent, worldPositionStays: false)
                : UnityEngine.Object.Instantiate(template.gameObject, stable, worldPositionStays: true);
            // The sweep above matches this name on the next creation.
            clone.name = "WeaponSafety_Status";

            // Re-parent to the host so the clone doesn't stay under the
            // template's own row.
            if (host != null && clone.transform.parent != host)
                clone.transform.SetParent(host, worldPositionStays: true);

            // The value comes from Tuning/SortingOrder. Only a mesh-based TextMeshPro clone has a
            // MeshRenderer to set.
            MeshRenderer mr = clone.GetComponent<MeshRenderer>();
            if (mr != null) mr.sortingOrder = ModConfig.SortingOrder.Value;

            // The UI text type is tried before the world-space one. A clone with neither is
            // destroyed and creation fails.
            TMP_Text tmp = clone.GetComponent<TextMeshProUGUI>();
            if (tmp == null) tmp = clone.GetComponent<TextMeshPro>();
            if (tmp == null)
            {
                UnityEngine.Object.Destroy(clone);
                return false;
            }

            // Makes the next colour comparison on the new clone see a change.
            _lastColor = new Color(-1, -1, -1, -1);

            // Behaviours of the template clone are disabled as a whole:
            // any of them could overwrite the string, size and placement.
            // Only our own TMP stays active.
            _scriptsReenabled = false;
            // Every MonoBehaviour except TMP_Text components is disabled; null entries are
            // skipped.
            foreach (MonoBehaviour mb in clone.GetComponents<MonoBehaviour>())
            {
                if (mb == null || mb is TMP_Text) continue;
                mb.enabled = false;
            }

            // Rare case: if even the source's own component comes out
            // disabled, the text never draws. Re-enable it and say so.
            if (!tmp.enabled)
            {
                tmp.enabled = true;
                WeaponSafetyGUI.LogInfo(
                    "[WeaponSafety] The clone's TextMeshPro was disabled: enabling it.");
            }

            // The renderer property block is copied from the source: it
            // can carry data that masks the glyph quads.
            if (mr != null) mr.SetPropertyBlock(null);

            // The template can have masking active (maskType != None):
            // force the clone's mask off.
            if (tmp is TextMeshPro tpro && tpro.maskType != MaskingTypes.MaskOff)
            {
                WeaponSafetyGUI.LogInfo($"The clone inherits maskType={tpro.maskType}: setting MaskOff " +
                    "(the mask rect comes from a disabled script).");
                tpro.maskType = MaskingTypes.MaskOff;
            }

            try
            {
                // Reading fontMaterial gives this text its own material instance, so edits here do
                // not reach the template or other texts sharing the original. It is kept in
                // _instanceMaterial so ApplyOutline can destroy it when replacing it.
                Material m = tmp.fontMaterial; // instantiates the per-instance material
                _instanceMaterial = m;
                if (m != null && m.HasProperty("_ClipRect"))
                {
                    // The per-instance material is this indicator's alone:
                    // neutralise the rect.
                    Vector4 rect = m.GetVector("_ClipRect");
                    // A rect spanning ±100000 is far wider than the HUD, so no glyph falls outside
                    // it.
                    m.SetVector("_ClipRect", new Vector4(-100000f, -100000f, 100000f, 100000f));
                    WeaponSafetyGUI.LogInfo($"_ClipRect {rect} -> no clipping (the indicator's own material).");
                }
            }
            catch (Exception e)
            {
                // A failure here is only logged; creation continues with whatever material the
                // clone has.
                WeaponSafetyGUI.LogInfo($"Could not adjust the indicator's material: {e.Message}");
            }

            // As the last child of its parent, the clone draws after its siblings in canvas order.
            clone.transform.SetAsLastSibling();
            clone.SetActive(true);
            // Starts blank, so nothing shows until text is assigned.
            tmp.text = "";

            _root = clone;
            _text = tmp;
            // Recorded only on success, together with _root and _text.
            HudScan._template = template.transform;
            // Reset so the first styling pass on this new clone gets logged again, and so the
            // outline is copied onto it even when the reference text is the same.
            _loggedApplied = false; _outlineFrom = null;

            // Positioned right away.
            try { Anchors.PlaceIndicator(clone.transform, template.transform, log: true); }
            catch (Exception e)
            {
                // A placement failure does not undo creation. The method still returns true, and
                // the reason replaces the anchor info shown in the debug line.
                Anchors._anchorInfo = "placement failed: " + e.GetType().Name + " (retried every frame)";
                WeaponSafetyGUI.LogInfo($"Could not position the indicator on creation: {e}");
            }

            string dump = DescribeClone(clone, tmp, template.transform);
            WeaponSafetyGUI.LogDebug(
                $"[WeaponSafety] Indicator created from '{HudGeometry.PathOf(template.transform)}' " +
                $"[{tmp.GetType().Name}] (size={tmp.fontSize}, origin={_templateOrigin}).\n{dump}\n  anchor: " +
                Anchors._anchorInfo);
            return true;
        }

        // ----- Outline: copied from a reference text of the weapon list -----

        internal static TMP_Text _outlineFrom;
        /// <summary>
        /// Per-instance material created by reading fontMaterial in TryCreate. ApplyOutline
        /// destroys and clears it once it installs its own copy.
        /// </summary>
        internal static Material _instanceMaterial;
        /// <summary>
        /// One flag covers both the no-reference and the different-font messages, so whichever
        /// comes first is the only one logged.
        /// </summary>
        internal static bool _loggedOutline;

        /// <summary>
        /// Gives the indicator the material of a weapon-list reference text so its outline and
        /// underlay match the rows. It refreshes the rows if no reference is known and skips
        /// references it has already copied. It refuses a reference with a different font, then
        /// installs a copy of the reference's shared material with clipping removed. _outlineFrom
        /// is set only on success, so a skipped or failed copy is tried again on the next call.
        /// </summary>
        internal static void ApplyOutline(TMP_Text tmp)
        {
            if (HudScan._referenceText == null) HudScan.RefreshRows();
            if (HudScan._referenceText == null)
            {
                if (!_loggedOutline)
                {
                    _loggedOutline = true;
                    WeaponSafetyGUI.LogInfo("[outline] No reference text in the list: the indicator keeps the template's material.");
                }

                return;
            }

            TMP_Text refT = HudScan._referenceText;
            if (_outlineFrom == refT)
                return;  // same reference material already copied

            try
            {
                // The check applies only when both fonts are known; a null font on either side
                // lets the copy go ahead.
                if (refT.font != null && tmp.font != null && refT.font != tmp.font)
                {
                    if (!_loggedOutline)
                    {
                        _loggedOutline = true;
                        // Only copying from the same font is safe: a material
                        // also carries the font's atlas texture.
                        WeaponSafetyGUI.LogInfo("[outline] The reference '" + refT.text +
                            "' uses a different font: material not copied (different atlas texture).");
                    }
                    return;
                }

                Material refMat = refT.fontSharedMaterial;
                // A missing material or shader returns without logging.
                if (refMat == null || refMat.shader == null)
                    return;

                // Captured before the swap so the log line can show the change.
                string old = DescribeOutline(tmp.fontSharedMaterial);

                // Own material built from the reference's shared material.
                Material own = new Material(refMat);
                // The suffix marks the copy in later dumps and logs.
                own.name = refMat.name + " (WeaponSafety)";

                // No ClipRect in our own material: the row's rect belongs to
                // another component and could mask the text away.
                if (own.HasProperty("_ClipRect"))
                    own.SetVector("_ClipRect", new Vector4(-100000f, -100000f, 100000f, 100000f));

                // The per-instance material is replaced, so the ClipRect neutralised at creation
                // no longer applies. That is why it is reset on the copy above. Nothing else
                // holds that instance, so it is freed.
                tmp.material = own;
                if (_instanceMaterial != null) UnityEngine.Object.Destroy(_instanceMaterial);
                _instanceMaterial = null;
                // Setting the material does not always queue a text rebuild:
                // force one.
                tmp.havePropertiesChanged = true;

                // Clean up the previous own material; the template/game
                // materials are left alone.
                Material prev = Chip._ownMaterial;
                // The new copy becomes the owned material before the old one is destroyed. Because
                // prev must differ from own, the installed material is never destroyed.
                Chip._ownMaterial = own;
                _outlineFrom = refT;
                if (prev != null && prev != own)
                    UnityEngine.Object.Destroy(prev);

                WeaponSafetyGUI.LogInfo(
                    $"[outline] {old} -> {DescribeOutline(own)}, copied from " +
                    $"'{refT.text}'.");
            }
            catch (Exception e)
            {
                // Logged on every failing call, since no once-flag guards this message.
                WeaponSafetyGUI.LogInfo($"Could not copy the list's outline: {e}");
            }
        }

        /// <summary>
        /// Summarises the shader properties that shape the outline, for before-and-after logging. A
        /// missing property prints n/a. The underlay adds offset and dilate when present, as in
        /// underlay=000000FF off=(x, y) dil=d.
        /// </summary>
        internal static string DescribeOutline(Material m)
        {
            if (m == null) return "material=NULL";
            string shader = m.shader != null ? m.shader.name : "?";
            string face = m.HasProperty("_FaceColor") ? ColorUtility.ToHtmlStringRGBA(m.GetColor("_FaceColor")) : "n/a";
            string dil = m.HasProperty("_FaceDilate") ? HudGeometry.F(m.GetFloat("_FaceDilate")) : "n/a";
            string outl = m.HasProperty("_OutlineWidth") ? HudGeometry.F(m.GetFloat("_OutlineWidth")) : "n/a";
            string under = "n/a";
            if (m.HasProperty("_UnderlayColor"))
            {
                under = ColorUtility.ToHtmlStringRGBA(m.GetColor("_UnderlayColor"));
                if (m.HasProperty("_UnderlayOffset"))
                {
                    Vector4 off = m.GetVector("_UnderlayOffset");
                    under += $" off=({HudGeometry.F(off.x)}, {HudGeometry.F(off.y)})";
                }

                if (m.HasProperty("_UnderlayDilate"))
                    under += " dil=" + HudGeometry.F(m.GetFloat("_UnderlayDilate"));
            }

            return $"[{shader}: face={face} dil={dil} outline={outl} underlay={under}]";
        }

        // Full inventory of the clone (renderer, material, masks, layouts,
        // components, camera) dumped in ONE call.
        internal static string DescribeClone(GameObject clone, TMP_Text tmp, Transform template)
        {
            // Builds one diagnostic line covering what can keep the clone from drawing: activity,
            // position against the template, renderer and mesh, and glyph counts. It also covers
            // enabled flags, masks and layout groups up the hierarchy, components, material,
            // canvas and camera.
            Transform t = clone.transform;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("  [indicator] active=").Append(clone.activeInHierarchy);
            sb.Append(" text='").Append(tmp.text).Append('\'');
            sb.Append(" color=").Append(ColorUtility.ToHtmlStringRGBA(tmp.color));
            sb.Append(" size=").Append(HudGeometry.F(tmp.fontSize));
            sb.Append(" layer=").Append(clone.layer);
            sb.Append(" parent=").Append(t.parent == null ? "null" : HudGeometry.PathOf(t.parent));
            sb.Append(" pos=(").Append(HudGeometry.F(t.position.x)).Append(", ")
              .Append(HudGeometry.F(t.position.y)).Append(", ").Append(HudGeometry.F(t.position.z)).Append(')');
            // A null template is reported as DESTROYED, and its position and the delta are left
            // out.
            if (template == null)
            {
                sb.Append(" template=DESTROYED delta=(?)");
            }
            else
            {
                sb.Append(" template=(").Append(HudGeometry.F(template.position.x)).Append(", ")
                  .Append(HudGeometry.F(template.position.y)).Append(", ").Append(HudGeometry.F(template.position.z)).Append(')');
                sb.Append(" delta=(").Append(HudGeometry.F(t.position.x - template.position.x)).Append(", ")
                  .Append(HudGeometry.F(t.position.y - template.position.y)).Append(", ")
                  .Append(HudGeometry.F(t.position.z - template.position.z)).Append(')');
            }

            sb.Append(" scale=(").Append(HudGeometry.F(t.lossyScale.x)).Append(", ")
              .Append(HudGeometry.F(t.lossyScale.y)).Append(", ").Append(HudGeometry.F(t.lossyScale.z)).Append(')');

            // rect and pivot appear only for clones with a RectTransform.
            RectTransform rt = clone.GetComponent<RectTransform>();
            if (rt != null)
                sb.Append(" rect=").Append(HudGeometry.F(rt.rect.width)).Append('x').Append(HudGeometry.F(rt.rect.height));
            sb.Append(" align=").Append(tmp.alignment);
            if (rt != null) sb.Append(" pivot=").Append(HudGeometry.F(rt.pivot.x)).Append(',').Append(HudGeometry.F(rt.pivot.y));

            MeshRenderer mr = clone.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                sb.Append(" renderer=").Append(mr.enabled ? "on" : "OFF")
                  .Append(" sorting=").Append(mr.sortingOrder)
                  .Append(" isVisible=").Append(mr.isVisible);
                // A non-empty property block can override material values and hide glyphs, which
                // is why TryCreate clears it.
                MaterialPropertyBlock mpb = new MaterialPropertyBlock();
                mr.GetPropertyBlock(mpb);
                sb.Append(" mpb=").Append(mpb.isEmpty ? "empty" : "WITH-DATA");
                MeshFilter mf = clone.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) sb.Append(" mesh=NULL");
                else sb.Append(" mesh=").Append(mf.sharedMesh.vertexCount).Append('v');
                if (template != null)
                {
                    MeshFilter tmf = template.GetComponent<MeshFilter>();
                    sb.Append(" template_mesh=");
                    if (tmf == null || tmf.sharedMesh == null) sb.Append("NULL");
                    else sb.Append(tmf.sharedMesh.vertexCount).Append('v');
                }

                // Did the library build the glyph quads? If not the text comes out empty even
                // with the renderer and material fine.
                try
                {
                    TMP_TextInfo ti = tmp.textInfo;
                    if (ti != null)
                    {
                        // The loop is bounded by both characterCount and the array length, since
                        // the two need not match. Only characters flagged visible are counted.
                        int count = ti.characterCount;
                        var infos = ti.characterInfo;
                        int arrLen = infos == null ? 0 : infos.Length;
                        int visible = 0;
                        for (int ci = 0; ci < count && ci < arrLen; ci++)
                            if (infos[ci].isVisible) visible++;
                        sb.Append(" chars=").Append(count).Append(" vis=").Append(visible);
                    }
                }
                catch (Exception e) { sb.Append(" chars=?(").Append(e.GetType().Name).Append(')'); }
            }
            else
            {
                // A UI text clone has no MeshRenderer; this reports whether it at least has a
                // CanvasRenderer.
                sb.Append(" renderer=").Append(clone.GetComponent<CanvasRenderer>() != null ? "CanvasRenderer" : "NONE");
            }

            sb.Append(" tmpEnabled=").Append(tmp.enabled ? "true" : "FALSE");
            if (tmp is TextMeshPro tpro) sb.Append(" mask=").Append(tpro.maskType);

            int rectMasks = 0, layouts = 0;
            // Walks from the clone up to the root. A transform carrying both RectMask2D and Mask
            // counts once.
            for (Transform up = t; up != null; up = up.parent)
            {
                if (up.GetComponent<RectMask2D>() != null) rectMasks++;
                else if (up.GetComponent<Mask>() != null) rectMasks++;
                if (up.GetComponent<LayoutGroup>() != null) layouts++;
            }

            sb.Append(" masks=").Append(rectMasks).Append(" layouts=").Append(layouts);

            sb.Append(" comps=[");
            // Disabled behaviours get a '*' suffix, and null entries print NULL.
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Component> all = clone.GetComponents<Component>();
            for (int i = 0; i < all.Length; i++)
            {
                Component c = all[i];
                if (c == null) { sb.Append("NULL,"); continue; }
                sb.Append(c.GetType().Name);
                Behaviour b = c as Behaviour;
                if (b != null && !b.enabled) sb.Append('*');
                sb.Append(", ");
            }

            sb.Append(']');

            if (mr != null)
            {
                Material m = mr.sharedMaterial; // sharedMaterial: don't instantiate the material to inspect it
                sb.Append(" mat=").Append(m == null ? "NULL" : m.name);
                sb.Append(" shader=").Append(m == null || m.shader == null ? "NULL" : m.shader.name);
                Texture tex = m == null ? null : m.mainTexture;
                sb.Append(" atlas=").Append(tex == null ? "NULL" : tex.name);
                if (m != null)
                {
                    if (m.HasProperty("_Color")) sb.Append(" matColor=").Append(ColorUtility.ToHtmlStringRGBA(m.GetColor("_Color")));
                    if (m.HasProperty("_FaceColor")) sb.Append(" faceColor=").Append(ColorUtility.ToHtmlStringRGBA(m.GetColor("_FaceColor")));
                    if (m.HasProperty("_ClipRect")) sb.Append(" clipRect=").Append(m.GetVector("_ClipRect"));
                }
            }

            sb.Append(" font=").Append(tmp.font == null ? "NULL" : tmp.font.name);
            sb.Append(" alpha=").Append(HudGeometry.F(tmp.alpha));
            sb.Append(" overflow=").Append(tmp.overflowMode);

            Canvas cv = tmp.GetComponentInParent<Canvas>();
            if (cv != null) sb.Append(" canvas=").Append(cv.renderMode);

            // The camera is searched for only among the clone's ancestors.
            Camera cam = t.GetComponentInParent<Camera>();
            if (cam == null)
            {
                sb.Append(" camera=NULL");
            }
            else
            {
                // culling5 is true when the camera's culling mask includes the clone's layer. dist
                // is the clone's depth along the camera's forward axis.
                sb.Append(" camera=").Append(cam.name)
                  .Append(" camEnabled=").Append(cam.enabled)
                  .Append(" goActive=").Append(cam.gameObject.activeInHierarchy)
                  .Append(" culling5=").Append((cam.cullingMask & (1 << clone.layer)) != 0)
                  .Append(" clip=(").Append(HudGeometry.F(cam.nearClipPlane)).Append(", ")
                  .Append(HudGeometry.F(cam.farClipPlane)).Append(')')
                  .Append(cam.orthographic ? " ortho" : " persp")
                  .Append(" dist=").Append(HudGeometry.F(
                      Vector3.Dot(t.position - cam.transform.position, cam.transform.forward)));
                Vector3 sp = cam.WorldToScreenPoint(t.position);
                // A z of zero or less means the point is behind the camera. Otherwise, any
                // coordinate outside 0..pixelWidth or 0..pixelHeight means off-screen, so z=5 with
                // x=-10 reports OFF-SCREEN.
                string place = sp.z <= 0f ? "BEHIND-CAMERA"
                    : (sp.x < 0f || sp.y < 0f || sp.x > cam.pixelWidth || sp.y > cam.pixelHeight)
                        ? "OFF-SCREEN" : "on-screen";
                sb.Append(" screen=(").Append(HudGeometry.F(sp.x)).Append(", ")
                  .Append(HudGeometry.F(sp.y)).Append(", z=").Append(HudGeometry.F(sp.z)).Append(") ").Append(place);
                if (template != null)
                {
                    Vector3 tp = cam.WorldToScreenPoint(template.position);
                    sb.Append(" template_screen=(").Append(HudGeometry.F(tp.x)).Append(", ")
                      .Append(HudGeometry.F(tp.y)).Append(')');
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Schedules the next attempt one second ahead in unscaled time, so pausing or slowing the
        /// game clock does not delay it.
        /// </summary>
        internal static void RetryLater()
        {
            _nextRetry = Time.unscaledTime + 1f;
        }
    }
}
