/*
 * Adds a user extension that returns the roles iikoFront reports for the user through
 * PluginContext.Operations.GetUserRoles.
 */
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace LormeDor.iiko.Front.Biometric.Extensions
{
    public static class UserExtensions
    {
        /// <summary>
        /// Роли пользователя iikoFront
        /// </summary>
        public static IEnumerable<IRole> GetUserRoles(this IUser user)
        {
            return PluginContext.Operations.GetUserRoles(user);
        }
    }
}
