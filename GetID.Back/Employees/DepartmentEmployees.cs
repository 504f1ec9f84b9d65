/*
 * Builds lists of NewEmployee from visible users per department, plus an "All" list drawn from a
 * static allUsers set. The List constructor resets that set and must run first, department
 * constructors add users not yet in it, and the parameterless constructor then reads it.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Data;

namespace LormeDor.iiko.Back.Plugins.Biometric.Employees
{
    public class DepartmentEmployees
    {
        public string DepartmentName { get; set; }
        public System.Guid DepartmentId { get; set; }
        public int EmployeesCount { get; set; }
        public List<NewEmployee> Employees { get; set; } 

        /// <summary>
        /// Static, so one set is shared by every instance.
        /// </summary>
        private static List<User> allUsers { get; set; }

        public DepartmentEmployees(List<User> users, bool constructFaceEmployeesList = false)
        {
            DepartmentName = "NoDepartmentPreference";
            DepartmentId = System.Guid.Empty;
            var visibleUsers = users.Where(u => UserHelper.IsVisible(u)).ToList();
            allUsers = visibleUsers;

            Employees = visibleUsers.Select(u => new NewEmployee(u)).ToList();
            EmployeesCount = Employees.Count();
        }

        public DepartmentEmployees(IReadOnlyCollection<User> users, DepartmentEntity department)
        {
            DepartmentName = department.Name;
            DepartmentId = department.Id;
            var visibleUsers = users.Where(u => UserHelper.IsVisibleForDepartment(u, department)).ToList();
            
            Employees = visibleUsers.ToList().Select(u => new NewEmployee(u)).ToList();
            EmployeesCount = Employees.Count();

            // Contains skips users already collected, so a user visible in two departments appears
            // once in the All list.
            allUsers.AddRange(visibleUsers.Where(u => !allUsers.Contains(u)));
        }

        public DepartmentEmployees()
        {
            DepartmentName = "All";
            DepartmentId = System.Guid.Empty;

            Employees = allUsers.Select(u => new NewEmployee(u)).ToList();
            EmployeesCount = Employees.Count();
        }

        public static void AddAllEmployeesList(List<DepartmentEmployees> departmentsEmployees)
        {
            // Index 0 puts the combined entry ahead of the department entries.
            departmentsEmployees.Insert(0, new DepartmentEmployees());
        }
    }
}
