/*
 * Builds a WPF Window from configuration; T is contravariant (in).
 */
using System.Windows;
namespace Evvefen.StripLib.Windows;

public interface IWindowBuilder<in T>
{
    void RegisterConfiguration(T configuration);

    Window Build();
}
