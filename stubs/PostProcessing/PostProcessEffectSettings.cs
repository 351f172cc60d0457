// Stand-in for Unity's post-processing stack v2 (Unity.Postprocessing.Runtime): the effect settings
// and their parameters, with only the effects and parameters that the plugin reads.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// One parameter of an effect; a volume's value is used only when overrideState is true.
    /// </summary>
    public abstract class ParameterOverride
    {
        public bool overrideState;

        internal abstract void SetValue(ParameterOverride parameter);
    }

    /// <summary>
    /// Unlike Unity's class, this one has no Interp method, so a parameter can only take another's
    /// value outright and is never blended between two values.
    /// </summary>
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        internal override void SetValue(ParameterOverride parameter)
        {
            value = ((ParameterOverride<T>)parameter).value;
        }

        public static implicit operator T(ParameterOverride<T> prop)
        {
            return prop.value;
        }
    }

    public sealed class BoolParameter : ParameterOverride<bool> { }

    public sealed class FloatParameter : ParameterOverride<float> { }

    public enum EyeAdaptation
    {
        Progressive,
        Fixed
    }

    public enum GradingMode
    {
        LowDefinitionRange,
        HighDefinitionRange,
        External
    }

    public enum Tonemapper
    {
        None,
        Neutral,
        ACES,
        Custom
    }

    public sealed class EyeAdaptationParameter : ParameterOverride<EyeAdaptation> { }

    public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }

    public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }

    /// <summary>
    /// The settings of one effect, in a profile or in a layer. Its parameters are its public
    /// fields deriving from ParameterOverride, found by reflection.
    /// </summary>
    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = false };

        internal List<ParameterOverride> GetParameters()
        {
            var list = new List<ParameterOverride>();
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (typeof(ParameterOverride).IsAssignableFrom(f.FieldType))
                    list.Add((ParameterOverride)f.GetValue(this));
            }
            return list;
        }

        /// <summary>
        /// Copies the values of other (same type): only its overridden ones when overridesOnly,
        /// otherwise every value with its overrideState.
        /// </summary>
        internal void CopyFrom(PostProcessEffectSettings other, bool overridesOnly)
        {
            List<ParameterOverride> mine = GetParameters();
            List<ParameterOverride> theirs = other.GetParameters();
            for (int i = 0; i < mine.Count; i++)
            {
                if (overridesOnly && !theirs[i].overrideState) continue;
                // The value is copied as it is: Unity's stack instead interpolates each overridden
                // parameter toward the volume's value by the volume's weight, so a volume with a
                // weight below one still applies its full values here.
                mine[i].SetValue(theirs[i]);
                if (!overridesOnly) mine[i].overrideState = theirs[i].overrideState;
            }
        }
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter threshold = new FloatParameter { value = 1f };
        public FloatParameter softKnee = new FloatParameter { value = 0.5f };
        public FloatParameter diffusion = new FloatParameter { value = 7f };
        public BoolParameter fastMode = new BoolParameter { value = false };
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };
        public TonemapperParameter tonemapper = new TonemapperParameter { value = Tonemapper.None };
        public FloatParameter postExposure = new FloatParameter { value = 0f };
        public FloatParameter saturation = new FloatParameter { value = 0f };
        public FloatParameter contrast = new FloatParameter { value = 0f };
        public FloatParameter temperature = new FloatParameter { value = 0f };
    }

    public sealed class AutoExposure : PostProcessEffectSettings
    {
        public FloatParameter minLuminance = new FloatParameter { value = 0f };
        public FloatParameter maxLuminance = new FloatParameter { value = 0f };
        public FloatParameter keyValue = new FloatParameter { value = 1f };
        public EyeAdaptationParameter eyeAdaptation = new EyeAdaptationParameter { value = EyeAdaptation.Progressive };
    }

    // Effects that the plugin only switches on or off.
    public sealed class Vignette : PostProcessEffectSettings { }

    public sealed class ChromaticAberration : PostProcessEffectSettings { }

    public sealed class Grain : PostProcessEffectSettings { }

    public sealed class LensDistortion : PostProcessEffectSettings { }

    public sealed class AmbientOcclusion : PostProcessEffectSettings { }

    public sealed class ScreenSpaceReflections : PostProcessEffectSettings { }

    public sealed class MotionBlur : PostProcessEffectSettings { }

    public sealed class DepthOfField : PostProcessEffectSettings { }
}
