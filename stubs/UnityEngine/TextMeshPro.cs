// Stand-in for TextMeshPro (TMPro): text components whose ForceMeshUpdate builds a mesh of one quad
// per visible character, fontSize * 0.6 wide and fontSize high, placed by the alignment around the
// transform, so the text info, the MeshFilter's mesh and the renderer's bounds follow the text.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextOverflowModes { Overflow }
    public enum MaskingTypes { MaskOff }

    public class TMP_FontAsset : Object { }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        private string _text = "";
        private Material _sharedMaterial;
        private bool _instanced;

        public string text
        {
            get => _text;
            set { _text = value ?? ""; havePropertiesChanged = true; }
        }

        public Color color { get; set; } = Color.white;
        /// <summary>
        /// Here alpha can only be read and follows the colour. Real TMP_Text also lets alpha be
        /// set.
        /// </summary>
        public float alpha => color.a;
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool havePropertiesChanged { get; set; }
        public TMP_TextInfo textInfo { get; private set; } = new TMP_TextInfo();

        /// <summary>The material shared with other texts of the same style.</summary>
        public Material fontSharedMaterial
        {
            get => _sharedMaterial;
            set { _sharedMaterial = value; _instanced = false; SyncRenderer(); }
        }

        /// <summary>This text's own copy of the material, made on first use.</summary>
        public Material fontMaterial
        {
            get
            {
                if (!_instanced && _sharedMaterial != null)
                {
                    _sharedMaterial = new Material(_sharedMaterial) { name = _sharedMaterial.name + " (Instance)" };
                    _instanced = true;
                    SyncRenderer();
                }
                return _sharedMaterial;
            }
        }

        public Material material
        {
            set { _sharedMaterial = value; _instanced = true; SyncRenderer(); }
        }

        private void SyncRenderer()
        {
            Renderer r = GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = _sharedMaterial;
        }

        /// <summary>
        /// Both arguments are ignored, and the mesh is rebuilt even when the object is inactive.
        /// Real TextMeshPro skips an inactive object unless ignoreActiveState is true.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            float advance = fontSize * 0.6f, half = fontSize * 0.5f;
            float width = _text.Length * advance;
            float x0 = alignment == TextAlignmentOptions.Right ? -width : alignment == TextAlignmentOptions.Center ? -width * 0.5f : 0f;
            var info = new TMP_TextInfo { characterCount = _text.Length, characterInfo = new TMP_CharacterInfo[_text.Length] };
            var vertices = new System.Collections.Generic.List<Vector3>();
            for (int i = 0; i < _text.Length; i++)
            {
                bool visible = !char.IsWhiteSpace(_text[i]);
                info.characterInfo[i] = new TMP_CharacterInfo { isVisible = visible };
                if (!visible) continue;
                float left = x0 + i * advance, right = left + advance;
                vertices.Add(new Vector3(left, -half, 0f));
                vertices.Add(new Vector3(left, half, 0f));
                vertices.Add(new Vector3(right, half, 0f));
                vertices.Add(new Vector3(right, -half, 0f));
            }
            textInfo = info;
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = new Mesh { _vertices = vertices.ToArray() };
            havePropertiesChanged = false;
        }
    }

    /// <summary>The world-space text, drawn by the MeshRenderer beside it.</summary>
    public class TextMeshPro : TMP_Text
    {
        public MaskingTypes maskType { get; set; }
    }

    /// <summary>The canvas (UI) text.</summary>
    public class TextMeshProUGUI : TMP_Text { }
}
