using System.Runtime.InteropServices;
using System.Text;

namespace GalbeTor.Core.Licensing;

public static partial class NativeLicenseBridge
{
    /// <summary>
    /// The module's state and its registration info as a BetaLicenseState. The info's three fields
    /// carry the holder, the company and the signed licence JSON, in that order; the state is only
    /// filled with them when that JSON checks out (WithSignedInfo).
    /// </summary>
    private static BetaLicenseState Read()
    {
        var description = new StateDescription { Size = Marshal.SizeOf<StateDescription>() };
        if (stateCall!(ref description) != 1)
            return BetaLicenseState.Unavailable("The license state is unavailable.");
        var state = new BetaLicenseState(
            description.Protected != 0,
            description.Registration,
            description.DaysLeft,
            description.Year > 0 ? new DateTime(description.Year, description.Month, description.Day) : null,
            description.Restart != 0,
            description.Registration == 1 ? string.Empty : BetaLicensePolicy.InstallFailureMessage(description.Registration));
        var holder = new StringBuilder(256);
        var company = new StringBuilder(256);
        var signed = new StringBuilder(8192);
        if (infoCall!(holder, holder.Capacity, company, company.Capacity, signed, signed.Capacity) != 1)
            return state;
        return state.WithSignedInfo(holder.ToString(), company.ToString(), signed.ToString(), Product);
    }
}
