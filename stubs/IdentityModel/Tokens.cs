// Plain stand-in for Windows Identity Foundation 3.5: token handlers, their collections and
// configuration, as the Active STS host uses them.
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Claims;

namespace Microsoft.IdentityModel.Tokens
{
    public class SecurityTokenHandlerCollectionManager
    {
        public static class Usage
        {
            public const string Default = "";
            public const string ActAs = "ActAs";
        }

        private readonly Dictionary<string, SecurityTokenHandlerCollection> _collections = new Dictionary<string, SecurityTokenHandlerCollection>();

        public SecurityTokenHandlerCollection this[string usage]
        {
            get
            {
                SecurityTokenHandlerCollection collection;
                if (!_collections.TryGetValue(usage, out collection))
                    _collections[usage] = collection = new SecurityTokenHandlerCollection();
                return collection;
            }
        }
    }

    /// <summary>
    /// One handler for each token type.
    /// </summary>
    public class SecurityTokenHandlerCollection
    {
        private readonly Dictionary<Type, SecurityTokenHandler> _handlers = new Dictionary<Type, SecurityTokenHandler>();

        public SecurityTokenHandlerCollection()
        {
            Configuration = new SecurityTokenHandlerConfiguration();
        }

        public SecurityTokenHandlerConfiguration Configuration { get; private set; }

        public SecurityTokenHandler this[Type tokenType]
        {
            get
            {
                SecurityTokenHandler handler;
                return _handlers.TryGetValue(tokenType, out handler) ? handler : null;
            }
        }

        public void AddOrReplace(SecurityTokenHandler handler)
        {
            _handlers[handler.TokenType] = handler;
        }
    }

    public class SecurityTokenHandlerConfiguration
    {
        public SecurityTokenHandlerConfiguration()
        {
            AudienceRestriction = new AudienceRestriction();
        }

        public AudienceRestriction AudienceRestriction { get; private set; }

        /// <summary>
        /// In this stub, IssuerNameRegistry starts null, unlike WIF, which defaults it to a
        /// ConfigurationBasedIssuerNameRegistry.
        /// </summary>
        public IssuerNameRegistry IssuerNameRegistry { get; set; }
    }

    public class AudienceRestriction
    {
        /// <summary>
        /// In this stub, AudienceMode starts at the enum's zero value, Never, unlike WIF, whose
        /// AudienceRestriction defaults to Always.
        /// </summary>
        public AudienceUriMode AudienceMode { get; set; }
    }

    public abstract class SecurityTokenHandler
    {
        public abstract Type TokenType { get; }
    }

    public abstract class UserNameSecurityTokenHandler : SecurityTokenHandler
    {
        public override Type TokenType
        {
            get { return typeof(UserNameSecurityToken); }
        }

        /// <summary>
        /// The identity of a valid token; throws SecurityTokenValidationException for any other.
        /// </summary>
        public abstract ClaimsIdentity ValidateToken(SecurityToken token);
    }

    public abstract class IssuerNameRegistry
    {
        public abstract string GetIssuerName(SecurityToken securityToken);
    }
}
