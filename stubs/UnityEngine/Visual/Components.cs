// Stand-in for UnityEngine's lights, cameras, animators, line/trail renderers, 3D text and canvas groups (the real engine can't be had here).
// Nothing is lit, drawn or animated: values are stored and read back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows = LightShadows.None;
        public int cullingMask = -1;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public Camera() { all.Add(this); }

        // The first live, enabled camera on an active object.
        public static Camera main
        {
            // Creation order decides, and the camera's tag is not checked, unlike Unity, which
            // returns the first enabled camera tagged MainCamera.
            get
            {
                all.RemoveAll(c => !c);
                return all.FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);
            }
        }

        public bool orthographic;
        public float orthographicSize = 5f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which renders the camera on call.
        /// </summary>
        public void Render() { }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public struct AnimatorStateInfo
    {
        internal string stateName;
        public bool IsName(string name) => stateName == name;
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        // The controller's parameters; a model brings them with it.
        public List<AnimatorControllerParameter> controllerParameters = new List<AnimatorControllerParameter>();
        public string currentState = "";
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public AnimatorControllerParameter[] parameters => controllerParameters.ToArray();
        public void SetTrigger(string name) { values[name] = true; }
        public void SetBool(string name, bool value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
        /// <summary>
        /// layerIndex is ignored, and the state is only what was stored in currentState. Triggers,
        /// bools and floats set above never move it, unlike Unity, where the controller changes
        /// states.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { stateName = currentState };
    }

    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public LineAlignment alignment;
        public int numCapVertices;

        public int positionCount
        {
            get => points.Length;
            set { var p = new Vector3[value]; System.Array.Copy(points, p, System.Math.Min(value, points.Length)); points = p; }
        }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
        public void SetPositions(Vector3[] positions) { points = (Vector3[])positions.Clone(); }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public class Font : Object
    {
        public Material material;
        public Font() { name = ""; material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text = "";
        public Font font;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public int fontSize;
        public float characterSize = 1f;
        public Color color = Color.white;
        public FontStyle fontStyle;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}
