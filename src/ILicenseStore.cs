/*
 * Back end for Get, Set and Clear of the single locally stored license.
 */
namespace Ixnovan.License;

/// <summary>存取本地许可的后端。</summary>
public interface ILicenseStore
{
    License? Get();
    void Set(License license);
    void Clear();
}
