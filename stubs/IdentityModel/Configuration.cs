// Plain stand-in for Windows Identity Foundation 3.5 (Microsoft.IdentityModel.dll), which no
// registry serves here: only what the Active STS host calls. See WSTrust.cs for what it serves.
using System;
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.IdentityModel.Configuration
{
    public class SecurityTokenServiceConfiguration
    {
        public SecurityTokenServiceConfiguration(string issuerName)
        {
            TokenIssuerName = issuerName;
            SecurityTokenHandlerCollectionManager = new SecurityTokenHandlerCollectionManager();
        }

        public string TokenIssuerName { get; private set; }

        /// <summary>
        /// The type of the token service, created with this configuration for each request.
        /// </summary>
        public Type SecurityTokenService { get; set; }

        public SecurityTokenHandlerCollectionManager SecurityTokenHandlerCollectionManager { get; private set; }

        public SecurityTokenHandlerCollection SecurityTokenHandlers
        {
            get { return SecurityTokenHandlerCollectionManager[SecurityTokenHandlerCollectionManager.Usage.Default]; }
        }
    }
}
