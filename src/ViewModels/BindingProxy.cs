using System.Windows;

namespace FT710Remote.ViewModels;

/// <summary>
/// A Freezable that carries an ordinary object into bindings: the binding's source is
/// the <see cref="Data"/> property's value, also while the proxy sits in a resource dictionary.
/// </summary>
public sealed class BindingProxy : Freezable
{
    /// <summary>
    /// Data is a dependency property on a Freezable. That lets bindings inside resources reach it
    /// even where they cannot see the DataContext.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy));

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Freezable needs this for cloning. Without it, a copied proxy would fail to be created.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new BindingProxy();
}
