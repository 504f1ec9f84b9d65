using System.Linq;
using Resto.Data;
using Resto.Framework.Data;

namespace LormeDor.iiko.Back.Plugins.Biometric.Employees
{
    /// <summary>
    /// Какие сотрудники iiko видны пользователю iikoOffice в списке сотрудников
    /// </summary>
    public static class UserHelper
    {
        /// <summary>
        /// Сотрудник виден, если пользователю доступны все подразделения или одно из подразделений сотрудника
        /// </summary>
        public static bool IsVisible(User user)
        {
            // A user with no assigned departments is visible only when all departments are open to
            // the current user.
            return BiometricPlugin.IsAllDepartments ||
                   user.AssignedToDepartments.Any(d => BiometricPlugin.UserDepartments.Contains(d.Id));
        }

        /// <summary>
        /// Сотрудник относится к подразделению: оно у него основное или он к нему прикреплён
        /// </summary>
        public static bool IsVisibleForDepartment(User user, DepartmentEntity department)
        {
            // Either match is enough, so a user without a preferred department can still belong
            // through an assignment.
            return user.PreferredDepartment.IdOrDefault() == department.Id ||
                   user.AssignedToDepartments.Any(d => d.Id == department.Id);
        }
    }
}
