/*
 * Signs an employee into iikoFront after a biometric match. OnCardRolled finds the iiko user by
 * the employee's external id and, with MultiControl, checks that the user's role is in Main mode.
 * SignIn then logs in with the user's card, retrying when the alternative method is set. Lookup
 * and sign-in errors are logged and sent to Sentry and do not reach the caller.
 */
using System;
using System.Linq;
using System.Threading;
using LormeDor.Biometric.ApiClient.Models;
using LormeDor.iiko.Front.Biometric.DTOs;
using LormeDor.iiko.Front.Biometric.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace LormeDor.iiko.Front.Biometric.Services
{
    /// <summary>
    /// Авторизация на кассе по отпечатку или лицу: опознанный сотрудник входит в iikoFront по своей карте
    /// </summary>
    public class FrontAuthSevice : IDisposable
    {
        public FrontAuthSevice()
        {
            PluginContext.Log.Info($"[FrontAuthSevice] Started, alternative authorization method: {Properties.Settings.Default.UseAlternativeAuthorizationMethod}");
        }

        public void OnCardRolled(BiometricEventDTO biometricEvent)
        {
            // With all three settings off the event is ignored, so no user lookup and no message
            // happens.
            if (!Properties.Settings.Default.FingerMain && !Properties.Settings.Default.FaceScannerMain && !Properties.Settings.Default.MultiControl)
                return;
            try
            {
                IUser user = PluginContext.Operations.TryGetUserById(biometricEvent.Employee.ExtId);
                if (user == null)
                {
                    PluginContext.Operations.AddErrorMessage(Resources.CouldNotFindUser, Resources.ProductName);
                    PluginContext.Log.Info($"[FrontAuthSevice:OnCardRolled] Couldn`t find employe with card {biometricEvent.Employee.Card} and external id {biometricEvent.Employee.ExtId} in iiko");
                    return;
                }
                if (Properties.Settings.Default.MultiControl)
                {
                    // The user's iiko roles, except the one named "ACS", are matched to cached
                    // roles by ExtId. The first non-deleted match decides, and only Mode.Main lets
                    // sign-in go on. A user with no matching role is skipped, not signed in.
                    var roles = PluginContext.Operations.GetUserRoles(user).Where(r => r.Name != "ACS");
                    RoleModel roleMode = BiometricPlugin.CacheProvider.GetRoles().FirstOrDefault(rm => rm.IsDeleted == false && roles.Any(r => r.Id == rm.ExtId));
                    if (roleMode == null || roleMode.Mode != Mode.Main)
                    {
                        PluginContext.Log.Info("[FrontAuthSevice:OnCardRolled] The Main mode is not set for the employee " + user.Name + ", authorization skipped");
                        return;
                    }
                }
                SignIn(user);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[FrontAuthSevice:OnCardRolled] Error: {ex}");
                SentryProvider.Capture(ex);
            }
        }

        private void SignIn(IUser user)
        {
            // Retries apply only with the alternative method, and a CountOfAuthAttempt below 1
            // still gives one attempt. Example: CountOfAuthAttempt 3 gives up to three attempts
            // with two 500 ms pauses, which blocks the calling thread for about 1 s.
            int attempts = Properties.Settings.Default.UseAlternativeAuthorizationMethod ? Math.Max(1, Properties.Settings.Default.CountOfAuthAttempt) : 1;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                // A true result from SignInByCard is not enough: the current user must also be
                // this user, or the attempt counts as failed.
                if (PluginContext.Operations.SignInByCard(user.Card) && PluginContext.Operations.GetCurrentUser()?.Id == user.Id)
                {
                    PluginContext.Log.Info($"[FrontAuthSevice:SignIn] Employee {user.Name} signed in (attempt {attempt} of {attempts})");
                    return;
                }
                PluginContext.Log.Warn($"[FrontAuthSevice:SignIn] Employee {user.Name} was not signed in (attempt {attempt} of {attempts})");
                if (attempt < attempts)
                    Thread.Sleep(500);
            }
            // Reached only when every attempt failed. Exceptions from the calls above skip this
            // line and go to the handler in OnCardRolled.
            PluginContext.Operations.AddErrorMessage(Resources.WentWrong, Resources.ProductName);
        }

        public void Dispose()
        {
            PluginContext.Log.Info("[FrontAuthSevice] Disposed");
        }
    }
}
