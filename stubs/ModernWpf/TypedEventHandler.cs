// Stands in for ModernWpf.TypedEventHandler (ModernWpfUI package).
namespace ModernWpf
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
