using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FT710Remote.Scope;

/// <summary>
/// The glow on the oscilloscope and AF spectrum. Its pixel shader (AudioGlowEffect.hlsl, embedded)
/// is compiled with d3dcompiler once per process; where that fails, making the effect throws and
/// the display draws without it.
/// </summary>
public sealed class AudioGlowEffect : ShaderEffect
{
    private static readonly Lazy<byte[]> Bytecode = new(() =>
    {
        using var reader = new StreamReader(Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("FT710Remote.Scope.AudioGlowEffect.hlsl")!);
        return Vortice.D3DCompiler.Compiler.Compile(reader.ReadToEnd(), "main", "AudioGlowEffect.hlsl", "ps_2_0").ToArray();
    });

    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(AudioGlowEffect), 0);

    /// <summary>One device-independent pixel, as a share of the width and height.</summary>
    public static readonly DependencyProperty StepProperty = DependencyProperty.Register(nameof(Step), typeof(Point),
        typeof(AudioGlowEffect), new UIPropertyMetadata(new Point(0.01, 0.01), PixelShaderConstantCallback(0)));

    /// <summary>The plot's top-left, as shares of the width and height.</summary>
    public static readonly DependencyProperty StartProperty = DependencyProperty.Register(nameof(Start), typeof(Point),
        typeof(AudioGlowEffect), new UIPropertyMetadata(new Point(0, 0), PixelShaderConstantCallback(1)));

    /// <summary>The plot's bottom-right, as shares of the width and height.</summary>
    public static readonly DependencyProperty EndProperty = DependencyProperty.Register(nameof(End), typeof(Point),
        typeof(AudioGlowEffect), new UIPropertyMetadata(new Point(1, 1), PixelShaderConstantCallback(2)));

    /// <summary>1 on the AF spectrum, whose bars glow upward only; 0 on the oscilloscope.</summary>
    public static readonly DependencyProperty SpectrumProperty = DependencyProperty.Register(nameof(Spectrum), typeof(double),
        typeof(AudioGlowEffect), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(3)));

    public AudioGlowEffect()
    {
        var shader = new PixelShader();
        shader.SetStreamSource(new MemoryStream(Bytecode.Value));
        PixelShader = shader;
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(StepProperty);
        UpdateShaderValue(StartProperty);
        UpdateShaderValue(EndProperty);
        UpdateShaderValue(SpectrumProperty);
    }

    public Brush Input { get => (Brush)GetValue(InputProperty); set => SetValue(InputProperty, value); }
    public Point Step { get => (Point)GetValue(StepProperty); set => SetValue(StepProperty, value); }
    public Point Start { get => (Point)GetValue(StartProperty); set => SetValue(StartProperty, value); }
    public Point End { get => (Point)GetValue(EndProperty); set => SetValue(EndProperty, value); }
    public double Spectrum { get => (double)GetValue(SpectrumProperty); set => SetValue(SpectrumProperty, value); }
}
