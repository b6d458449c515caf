// Tests of ActivityComplete's jobs, each closing an activity with a SetStateRequest on the CRM
// stand-in, as the start does.
using System;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace TimeAndBillingActivities.Tests
{
    public class ActivityCompleteTests
    {
        [Fact]
        public void ClosedBilledActivityPostsItsTime()
        {
            Assert.Single(Close("phonecall", true, "account:Contoso", 1, 2));
        }

        [Fact]
        public void PostingHoldsTheRegardingRecordAndTheCallersBillingData()
        {
            var organization = new Organization(Guid.NewGuid());
            DateTime before = DateTime.UtcNow;
            Entity posting = Assert.Single(Program.Close(organization, "phonecall", true, "account:Contoso", 90, 1, 2, "Call about renewal"));
            Entity resource = Only(organization, "privavia_resource");
            Assert.Equal(Only(organization, "account").ToEntityReference(), posting["privavia_accountid"]);
            Assert.Equal(resource.ToEntityReference(), posting["privavia_resourceid"]);
            Assert.Equal(resource["privavia_defaultworktypeid"], posting["privavia_worktypeid"]);
            Assert.Equal("Contoso", posting["privavia_name"]);
            Assert.Equal("Call about renewal", posting["privavia_description"]);
            Assert.InRange((DateTime)posting["privavia_timepostdate"], before, DateTime.UtcNow);
            Assert.Equal(90, posting["privavia_billablehours"]);
            Assert.Equal(90, posting["privavia_actualbillablehours"]);
            Assert.Equal(0, posting["privavia_nonbillablehours"]);
        }

        [Fact]
        public void CancelledActivityPostsNothing()
        {
            Assert.Empty(Close("phonecall", true, "account:Contoso", 2, 3));
        }

        private static DataCollection<Entity> Close(string activity, bool? billed, string regarding, int state, int status)
        {
            return Program.Close(new Organization(Guid.NewGuid()), activity, billed, regarding, 90, state, status, "Call");
        }

        private static Entity Only(Organization organization, string entityName)
        {
            return Assert.Single(organization.RetrieveMultiple(new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) }).Entities);
        }
    }
}
