using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace LorvaRen
{
    /// <summary>
    /// Expands limited-range video (16..235) to full range (0..255), so a boot video decoded as
    /// studio range does not look washed out. The pixel shader is the compiled form of
    /// VideoFullRangeEffect.fx, loaded from shaders\VideoFullRange.ps beside the program. When
    /// that file is missing the constructor throws and the video plays without the effect.
    /// </summary>
    public sealed class VideoFullRangeEffect : ShaderEffect
    {
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(VideoFullRangeEffect), 0);

        public VideoFullRangeEffect()
        {
            string psPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shaders", "VideoFullRange.ps");
            if (!File.Exists(psPath)) throw new FileNotFoundException("Compiled pixel shader not found", psPath);
            PixelShader = new PixelShader { UriSource = new Uri(psPath, UriKind.Absolute) };
            UpdateShaderValue(InputProperty);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }
    }
}
