/*
 * Result codes for a sign-in attempt: acceptance, bad credentials, rejection, required
 * registrations, and PIN failures.
 */
namespace Contracts
{
    public enum AuthenticationStatus
    {
        Accepted,
        InvalidCredentials,
        RejectedByRbe,
        RequiredCardRegistration,
        RequiredDualFactorRegistration,
        DualFactorPinNotRegistered,
        DualFactorIncorrectPinProvided,
        DualFactorInvalidPinLength
    }
}
