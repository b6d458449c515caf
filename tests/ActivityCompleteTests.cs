// Tests of ActivityComplete's jobs, each closing an activity on the CRM stand-in as the start does.
using System;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace TimeAndBillingActivities.Tests
{
    public class ActivityCompleteTests
    {
        /// <summary>
        /// Each row closes the activity once with state 1 and its completed status, expecting one
        /// posting, and once with state 2 and its cancelled status, expecting none.
        /// serviceappointment appears twice to cover two cancelled statuses.
        /// </summary>
        [Theory]
        [InlineData("phonecall", 2, 3)]
        [InlineData("task", 5, 6)]
        [InlineData("letter", 4, 5)]
        [InlineData("fax", 3, 5)]
        [InlineData("appointment", 3, 4)]
        [InlineData("serviceappointment", 8, 9)]
        [InlineData("serviceappointment", 8, 10)]
        public void ClosedBilledActivityPostsItsTimeUnlessCancelled(string activity, int completed, int cancelled)
        {
            // Each Close call builds its own Organization, so the two assertions share no records
            // or postings.
            Assert.Single(Close(activity, 1, completed));
            Assert.Empty(Close(activity, 2, cancelled));
        }

        [Theory]
        [InlineData("account", "privavia_accountid")]
        [InlineData("contact", "privavia_contactid")]
        [InlineData("privavia_project", "privavia_projectid")]
        [InlineData("privavia_projecttask", "privavia_projecttaskid")]
        [InlineData("incident", "privavia_caseid")]
        public void PostingHoldsTheRegardingRecordAndTheCallersBillingData(string regarding, string lookup)
        {
            var organization = new Organization(Guid.NewGuid());
            DateTime before = DateTime.UtcNow;
            // The regarding string makes Program.Close create a record of that type named Contoso
            // and link the phone call to it.
            Entity posting = Assert.Single(Close("phonecall", 1, 2, true, regarding + ":Contoso", organization));
            Entity resource = Assert.Single(organization.All("privavia_resource"));
            // The posting must point at that exact regarding record through the lookup given for
            // its type; incident, for example, goes to privavia_caseid.
            Assert.Equal(Assert.Single(organization.All(regarding)).ToEntityReference(), posting[lookup]);
            // Exactly one of the five lookups may be set, so filling any other lookup as well
            // fails the test.
            Assert.Single(new[] { "privavia_accountid", "privavia_contactid", "privavia_projectid", "privavia_projecttaskid", "privavia_caseid" }, posting.Contains);
            Assert.Equal(resource.ToEntityReference(), posting["privavia_resourceid"]);
            Assert.Equal(resource["privavia_defaultworktypeid"], posting["privavia_worktypeid"]);
            Assert.Equal("Contoso", posting["privavia_name"]);
            Assert.Equal("Call about renewal", posting["privavia_description"]);
            Assert.InRange((DateTime)posting["privavia_timepostdate"], before, DateTime.UtcNow);
            // The helper passes 90 as actualdurationminutes, and the posting must carry that same
            // 90 in both billable fields, with 0 non-billable.
            Assert.Equal(90, posting["privavia_billablehours"]);
            Assert.Equal(90, posting["privavia_actualbillablehours"]);
            Assert.Equal(0, posting["privavia_nonbillablehours"]);
        }

        [Fact]
        public void PostingHasNoWorkTypeWhenTheResourceHasNoDefault()
        {
            var organization = new Organization(Guid.NewGuid());
            organization.Create(new Entity("privavia_resource") { ["privavia_user"] = new EntityReference("systemuser", organization.UserId) });
            Assert.False(Assert.Single(Close("phonecall", 1, 2, organization: organization)).Contains("privavia_worktypeid"));
        }

        /// <summary>
        /// Rows cover a false or unset billed flag, no regarding record, and a regarding type that
        /// has none of the five lookups.
        /// </summary>
        [Theory]
        [InlineData(false, "account:Contoso")]
        [InlineData(null, "account:Contoso")]
        [InlineData(true, "none")]
        [InlineData(true, "opportunity:Deal")]
        public void NothingIsPostedWhenUnbilledOrNotLinked(bool? billed, string regarding)
        {
            Assert.Empty(Close("phonecall", 1, 2, billed, regarding));
        }

        [Fact]
        public void NestedExecutionPostsNothing()
        {
            // Organization.Execute passes the plug-in this context's Depth plus one, so the
            // plug-in sees 2 here instead of the 1 it sees in the other tests.
            Assert.Empty(Close("phonecall", 1, 2, true, "account:Contoso", new Organization(Guid.NewGuid(), new RemoteExecutionContext { Depth = 1 })));
        }

        /// <summary>
        /// Defaults to a billed activity regarding an account, with 90 minutes and a fixed
        /// description. Passing an organization lets a test add records first or inspect them
        /// afterwards.
        /// </summary>
        private static DataCollection<Entity> Close(string activity, int state, int status, bool? billed = true, string regarding = "account:Contoso", Organization organization = null)
        {
            return Program.Close(organization ?? new Organization(Guid.NewGuid()), activity, billed, regarding, 90, state, status, "Call about renewal");
        }
    }
}
