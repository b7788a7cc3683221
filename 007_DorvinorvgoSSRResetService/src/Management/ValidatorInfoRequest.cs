/*
 * Lists every registered validator as one string, its key and value joined by a pipe, returned in
 * a RequestResult.
 */
using System.Collections.Generic;

using SSPRHelper;

using Dorvinor.vgoSSR.ResetService.Validators;
using Dorvinor.vgoSSR.SSPRResources;

namespace Dorvinor.vgoSSR.ResetService.Management
{
    public class ValidatorInfoRequest : ManagementRequest
    {
        public override RequestResult Execute()
        {
            List<string> names = new List<string>();

            foreach(KeyValuePair<string,string> instance in Dorvinor.vgoSSR.ResetService.Validators.ValidatorHelper.ValidatorNames)
            {
                // For example, key "A" with value "B" becomes "A|B".
                names.Add(instance.Key + "|" + instance.Value);
            }
            
            return new RequestResult(names);
        }
    }
}
