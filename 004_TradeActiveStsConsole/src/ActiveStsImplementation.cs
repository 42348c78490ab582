/*
 * Supplies the custom parts of a WIF security token service. A user-name handler accepts a name
 * and password only when ACCOUNTPROFILE holds that exact pair. A token service issues, for
 * whatever address is asked, an identity that carries just the caller's name. An issuer registry
 * names the issuers of X.509 tokens. GetOutputClaimsIdentity reads the name from
 * principal.Identity.Name, so the principal it is given must carry a Name claim such as the one
 * the handler sets.
 */
using System.Configuration;
using System.Data.SqlClient;
using System.IdentityModel.Tokens;
using System.Security.Claims;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Protocols.WSTrust;
using IssuerNameRegistry = Microsoft.IdentityModel.Tokens.IssuerNameRegistry;
using UserNameSecurityTokenHandler = Microsoft.IdentityModel.Tokens.UserNameSecurityTokenHandler;

namespace Trade.ActiveStsImplementation
{
    /// <summary>
    /// Accepts a user name and password that match a row of ACCOUNTPROFILE in StockTraderDB.
    /// </summary>
    public class CustomUsernameTokenHandler : UserNameSecurityTokenHandler
    {
        public override ClaimsIdentity ValidateToken(SecurityToken token)
        {
            UserNameSecurityToken userNameToken = (UserNameSecurityToken)token;
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["StockTraderDB"].ConnectionString))
            using (SqlCommand command = new SqlCommand("SELECT USERID FROM ACCOUNTPROFILE WHERE USERID = @userId AND PASSWORD = @password", connection))
            {
                command.Parameters.AddWithValue("@userId", userNameToken.UserName);
                command.Parameters.AddWithValue("@password", userNameToken.Password);
                connection.Open();
                // ExecuteScalar gives the USERID of the first matching row, or null when no row
                // matches. The as-cast also turns a NULL column value into null, so both cases end
                // in the refusal below.
                string userId = command.ExecuteScalar() as string;
                if (userId == null)
                    throw new SecurityTokenValidationException("Unknown user name or wrong password.");
                return new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userId) }, "Password");
            }
        }
    }

    /// <summary>
    /// Issues for the requested address an identity that carries the caller's name.
    /// </summary>
    public class CustomSecurityTokenService : SecurityTokenService
    {
        public CustomSecurityTokenService(SecurityTokenServiceConfiguration configuration)
            : base(configuration)
        {
        }

        protected override Scope GetScope(ClaimsPrincipal principal, string appliesTo)
        {
            // Every appliesTo address is accepted and used unchanged as the scope address.
            return new Scope(appliesTo);
        }

        protected override ClaimsIdentity GetOutputClaimsIdentity(ClaimsPrincipal principal, Scope scope)
        {
            // Only the Name claim is copied into the issued identity, whose authentication type is
            // Password; every other claim of the principal is left out.
            return new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, principal.Identity.Name) }, "Password");
        }
    }

    /// <summary>
    /// Names the issuer of a token by its signing certificate's issuer.
    /// </summary>
    public class SimpleIssuerNameRegistry : IssuerNameRegistry
    {
        public override string GetIssuerName(SecurityToken securityToken)
        {
            X509SecurityToken x509Token = securityToken as X509SecurityToken;
            // Tokens other than X.509 give null. An X.509 token is named by its certificate's
            // issuer distinguished name, so all certificates from one issuing authority share one
            // name.
            return x509Token == null ? null : x509Token.Certificate.Issuer;
        }
    }
}
