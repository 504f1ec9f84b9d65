/*
 * Exercises face registration against the shared back-office fixture. Each test builds an API
 * client and a ControllerDataLoader over the single org unit, then compares what the simulated
 * terminal reports with what the ACS server stores. The first test drives
 * EmployeeRegistrationService through registering and then deleting, counting callbacks as it
 * goes. The other tests push terminal faces to the ACS through SendFacesFromAllControllersToAcs,
 * or collect cards while the terminal returns empty search lists or hides users. Terminal flags
 * belong to the shared fixture, so every test that sets one clears it in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LormeDor.iiko.Back.Plugins.Biometric.Employees;
using Resto.Data;
using Resto.Framework.Data;
using Xunit;

namespace GetID.Tests.Back
{
    // Job 18: face registration on the terminals (EmployeeRegistrationService, ControllerDataLoader)
    [Collection("Back")]
    public class FaceRegistrationTests
    {
        /// <summary>
        /// Injected by xUnit from the "Back" collection; it gives access to the simulated
        /// terminal's search flags.
        /// </summary>
        private readonly BackFixture _fixture;

        public FaceRegistrationTests(BackFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void EmployeeWithoutCardIsRegisteredOnTerminalAndAcsThenDeleted()
        {
            var api = BackFixture.Api();
            // No AuthCard is set here, so the card read after registration has to come from the
            // service.
            var user = new User { Id = Guid.NewGuid(), Name = new LocalizableName("Smirnov Oleg"), Code = "4", Employee = true };
            EntityManager.INSTANCE.Put(user);
            var loader = new ControllerDataLoader(api.GetOrgUnit().Single());
            var marked = 0;

            using (var service = new EmployeeRegistrationService(api, api.GetOrganization().Single().Id))
            {
                // Once registration finishes, the callback has run exactly once; after deletion
                // the count reaches two.
                service.RegisterEmployeeWithFace(() => marked++, user);
                // The user is read back from EntityManager to get the Slip of the card assigned
                // during registration.
                var card = EntityManager.INSTANCE.GetAll<User>().Single(u => u.Id == user.Id).AuthCard.Slip;
                Assert.Equal(1, marked);
                Assert.Contains(card, loader.GetEmployeesFromControllers());
                // The ACS employee is tied to the iiko user through ExtId and must carry the same
                // card and org 1.
                Assert.Contains(api.GetEmployee(false), e => e.ExtId == user.Id && e.Card == card && e.Org == 1);

                service.DeleteEmployeeWithFace(() => marked++, user);
                Assert.Equal(2, marked);
                Assert.DoesNotContain(card, loader.GetEmployeesFromControllers());
                Assert.DoesNotContain(api.GetEmployee(false), e => e.ExtId == user.Id);
            }
        }

        [Fact]
        public void FacesOnTerminalAreSentToAcsOnce()
        {
            var api = BackFixture.Api();
            var employee = api.GetEmployee(false).Single(e => e.Card == "1002");
            var loader = new ControllerDataLoader(api.GetOrgUnit().Single());
            var sent = 0;

            // Only successful sends for this one employee are counted. The callback can fire after
            // the call returns, so the test waits for it.
            loader.SendFacesFromAllControllersToAcs((e, ok) => { if (e.Id == employee.Id && ok) sent++; });
            Assert.True(BackFixture.WaitFor(() => sent == 1));
            Assert.Single(api.GetFace(employee.Id, false));

            // This pass counts every callback. Sent staying at 1 after a one-second pause shows
            // that a face already on the ACS is neither sent again nor reported.
            loader.SendFacesFromAllControllersToAcs((e, ok) => sent++);
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(1, sent);
            Assert.Single(api.GetFace(employee.Id, false));
        }

        [Fact]
        public void FacesAreSentWhenTerminalAnswersEmptyMatchListForEmployeesWithoutFace()
        {
            var api = BackFixture.Api();
            var employee = api.GetEmployee(false).Single(e => e.Card == "1002");
            var loader = new ControllerDataLoader(api.GetOrgUnit().Single());
            var sent = 0;
            // Removes the employee's faces from the ACS, so the terminal's face counts as missing
            // and gets sent.
            api.GetFace(employee.Id, false).ForEach(f => api.TryDeleteFace(f.Id));
            _fixture.Terminal.EmptyListsInSearch = true;
            try
            {
                loader.SendFacesFromAllControllersToAcs((e, ok) => { if (e.Id == employee.Id && ok) sent++; });
                Assert.True(BackFixture.WaitFor(() => sent == 1));
            }
            finally
            {
                _fixture.Terminal.EmptyListsInSearch = false;
                api.GetFace(employee.Id, false).ForEach(f => api.TryDeleteFace(f.Id));
            }
        }

        [Fact]
        public void CardsAreCollectedWhenTerminalCountsUsersItDoesNotList()
        {
            var loader = new ControllerDataLoader(BackFixture.Api().GetOrgUnit().Single());
            _fixture.Terminal.EmptyListsInSearch = true;
            // The terminal now reports one more user than its search lists return.
            _fixture.Terminal.UnlistedUsers = 1;
            try
            {
                List<string> cards = null;
                // Runs on a separate task, so a collection that never ends fails through WaitFor
                // instead of blocking the test thread.
                Task.Run(() => cards = loader.GetEmployeesFromControllers().ToList());
                Assert.True(BackFixture.WaitFor(() => cards != null));
                Assert.Contains("1002", cards);
            }
            finally
            {
                _fixture.Terminal.EmptyListsInSearch = false;
                _fixture.Terminal.UnlistedUsers = 0;
            }
        }
    }
}
