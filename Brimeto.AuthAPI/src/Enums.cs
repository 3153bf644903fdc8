/*
 * The state enums used by LeaseManager, UserStatus and the
 * flow dialogs. NoAuth is the default (0) lease state, so an unchecked lease is never licensed.
 */
namespace Brimeto.AuthAPI
{
    public enum LeaseState
    {
        NoAuth,
        Licensed,
        Trial,
        Outdated,
    }

    public enum ApplicationFilter
    {
        All,
        BIM,
        CAD,
    }
}

namespace Brimeto.AuthAPI.View
{
    public enum LoginFlowState
    {
        Processing,
        Email,
        Token,
        Finished,
    }

    public enum ReportFlowState
    {
        Step1Login,
        Step2Message,
        Step3ThankYou,
        Processing,
    }
}
