// Stand-in for Unity's render pipeline types (UnityEngine.Rendering volumes, HDRP's
// UnityEngine.Rendering.HighDefinition camera/light data and volume overrides,
// UnityEngine.Experimental.Rendering.GraphicsFormat): plain holders of what the mod sets.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 4, R8G8B8A8_SRGB = 8 }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    [Serializable]
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        public T value { get; set; }

        public VolumeParameter(T value, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }
    }

    [Serializable]
    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    [Serializable]
    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        // With overrides, every parameter of the new component is marked overridden.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T c = CreateInstance<T>();
            if (overrides)
            {
                foreach (FieldInfo f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    var p = f.GetValue(c) as VolumeParameter;
                    if (p != null) p.overrideState = true;
                }
            }
            // A second component of a type the profile already holds is simply appended here,
            // unlike Unity, which throws when the profile already has one.
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum ExposureMode { Fixed = 0, Automatic = 1 }
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    [Serializable]
    public class ExposureModeParameter : VolumeParameter<ExposureMode>
    {
        public ExposureModeParameter(ExposureMode value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class Exposure : VolumeComponent
    {
        public ExposureModeParameter mode = new ExposureModeParameter(ExposureMode.Automatic);
        public FloatParameter fixedExposure = new FloatParameter(0f);
        public FloatParameter compensation = new FloatParameter(0f);
    }

    public class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky, Color, None }

        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public Transform volumeAnchorOverride;
        public LayerMask volumeLayerMask = 1;

        public void CopyTo(HDAdditionalCameraData data)
        {
            data.clearColorMode = clearColorMode;
            data.backgroundColorHDR = backgroundColorHDR;
            data.volumeAnchorOverride = volumeAnchorOverride;
            data.volumeLayerMask = volumeLayerMask;
        }
    }

    // HDRP's light settings; each also goes to the Light on the same object, if any.
    public class HDAdditionalLightData : MonoBehaviour
    {
        private Color col = Color.white;

        /// <summary>
        /// Does nothing in this stub, unlike HDRP, where this call fills in the light data's
        /// default settings.
        /// </summary>
        public static void InitDefaultHDAdditionalLightData(HDAdditionalLightData lightData)
        {
        }

        public bool affectsVolumetric { get; set; } = true;
        public float intensity { get; private set; }
        public LightUnit lightUnit { get; private set; } = LightUnit.Lumen;

        public Color color
        {
            get { return col; }
            set
            {
                col = value;
                var l = GetComponent<Light>();
                if (l != null) l.color = value;
            }
        }

        public void SetRange(float range)
        {
            var l = GetComponent<Light>();
            if (l != null) l.range = range;
        }

        public void SetIntensity(float intensity, LightUnit unit)
        {
            this.intensity = intensity;
            lightUnit = unit;
            var l = GetComponent<Light>();
            if (l != null) l.intensity = intensity;
        }

        // innerSpotPercent is the inner cone as a percentage of the outer one.
        public void SetSpotAngle(float angle, float innerSpotPercent = 0f)
        {
            var l = GetComponent<Light>();
            if (l == null) return;
            l.spotAngle = angle;
            l.innerSpotAngle = angle * innerSpotPercent / 100f;
        }

        public void EnableShadows(bool enabled)
        {
            var l = GetComponent<Light>();
            if (l != null) l.shadows = enabled ? LightShadows.Hard : LightShadows.None;
        }
    }
}
