/*
 * Pairs the shared secret kept by the caller with the encapsulation sent to the key owner.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

public class SecretWithEncapsulation
{
    public byte[] Secret { get; set; }

    public byte[] Encapsulation { get; set; }
}
