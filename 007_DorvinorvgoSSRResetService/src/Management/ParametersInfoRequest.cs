namespace Dorvinor.vgoSSR.ResetService.Management
{
    /// <summary>
    /// Management request that returns the service parameters as stored.
    /// </summary>
    public class ParametersInfoRequest : ManagementRequest
    {
        public override RequestResult Execute()
        {
            return new RequestResult(Service.getResetService().ServiceParameters);
        }
    }
}
