/*
 * Declares a WCF service contract with ten operations, each returning a uint. Several of them pass
 * further values back through ref parameters, which WCF sends to the service and returns to the
 * caller with the reply.
 */
using System;
using System.ServiceModel;
using System.Text;

namespace TeldaRix
{
    [ServiceContract]
    public interface BeldaBexWCFCtrlInterface
    {
        /// <summary>
        /// Clients can call only members marked OperationContract, and every member here has the
        /// attribute.
        /// </summary>
        [OperationContract]
        uint InitRuntime();

        [OperationContract]
        uint SvcUninRuntimeEnvironment();

        [OperationContract]
        uint SvcGetAdapterConnectionName(Int32 nAdapter, ref StringBuilder ConnectionName);

        [OperationContract]
        uint SvcGetDashAdapterConnectionName(ref StringBuilder ConnectionName);

        [OperationContract]
        uint SvcGetNetAdapterCount(ref Byte nCount);

        /// <summary>
        /// The length travels as a separate value beside the ref StringBuilder.
        /// </summary>
        [OperationContract]
        uint SvcGetDashFWVersion(ref StringBuilder strFWVersion, Int32 nLength);
        
        [OperationContract]
        uint SvcGetDashStatus(ref Byte dashStatus);

        [OperationContract]
        uint SvcIsDashWorked();

        [OperationContract]
        uint SvcSetReboot2GetBIOSCertification();

        [OperationContract]
        uint SvcGetDashPinCode(ref UInt32 strPinCode);
    }
}
