/*
 * Lists the license states: free, pro, invalid and expired.
 */
namespace EvveVex.Services;

public enum LicenseStatus
{
    Free,
    Pro,
    Invalid,
    Expired
}
