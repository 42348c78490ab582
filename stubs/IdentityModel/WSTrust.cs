// Plain stand-in for Windows Identity Foundation 3.5's WS-Trust host. It rebuilds no WS-Trust
// message format, SAML or signing: WSTrustServiceHost opens one basicHttpBinding endpoint at its
// base address whose one operation takes a user name, a password and the address the token is for,
// validates them through the configuration's user-name token handler, and returns what the
// configured token service issues (issuer name and claims), or a fault when the handler refuses.
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Claims;
using System.ServiceModel;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    public class Scope
    {
        public Scope(string appliesToAddress)
        {
            AppliesToAddress = appliesToAddress;
        }

        public string AppliesToAddress { get; private set; }
    }

    public abstract class SecurityTokenService
    {
        protected SecurityTokenService(SecurityTokenServiceConfiguration securityTokenServiceConfiguration)
        {
            SecurityTokenServiceConfiguration = securityTokenServiceConfiguration;
        }

        public SecurityTokenServiceConfiguration SecurityTokenServiceConfiguration { get; private set; }

        protected abstract Scope GetScope(ClaimsPrincipal principal, string appliesTo);

        protected abstract ClaimsIdentity GetOutputClaimsIdentity(ClaimsPrincipal principal, Scope scope);

        public IssuedToken Issue(ClaimsPrincipal principal, string appliesTo)
        {
            Scope scope = GetScope(principal, appliesTo);
            ClaimsIdentity identity = GetOutputClaimsIdentity(principal, scope);
            return new IssuedToken
            {
                Issuer = SecurityTokenServiceConfiguration.TokenIssuerName,
                AppliesTo = scope.AppliesToAddress,
                Name = identity.Name,
                Claims = identity.Claims.Select(claim => claim.Type + "=" + claim.Value).ToArray()
            };
        }
    }

    [DataContract]
    public class IssuedToken
    {
        [DataMember]
        public string Issuer { get; set; }

        [DataMember]
        public string AppliesTo { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string[] Claims { get; set; }
    }

    [ServiceContract]
    public interface IWSTrustContract
    {
        [OperationContract]
        IssuedToken Issue(string userName, string password, string appliesTo);
    }

    // A refusal reaches the caller as a fault that carries the handler's message.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class WSTrustService : IWSTrustContract
    {
        private readonly SecurityTokenServiceConfiguration _configuration;

        public WSTrustService(SecurityTokenServiceConfiguration configuration)
        {
            _configuration = configuration;
        }

        public IssuedToken Issue(string userName, string password, string appliesTo)
        {
            var handler = (UserNameSecurityTokenHandler)_configuration.SecurityTokenHandlers[typeof(System.IdentityModel.Tokens.UserNameSecurityToken)];
            ClaimsIdentity identity = handler.ValidateToken(new System.IdentityModel.Tokens.UserNameSecurityToken(userName, password));
            var service = (SecurityTokenService)Activator.CreateInstance(_configuration.SecurityTokenService, _configuration);
            return service.Issue(new ClaimsPrincipal(identity), appliesTo);
        }
    }

    public class WSTrustServiceHost : ServiceHost
    {
        public WSTrustServiceHost(SecurityTokenServiceConfiguration configuration, params Uri[] baseAddresses)
            : base(new WSTrustService(configuration), baseAddresses)
        {
            AddServiceEndpoint(typeof(IWSTrustContract), new BasicHttpBinding(), "");
        }
    }
}
