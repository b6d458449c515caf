// The start of the CRM stand-in, not the real server: it plays the user's part and prints the
// time postings that the plug-in created.
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using TimeAndBillingActivities;

namespace CrmHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.WriteLine("usage: dotnet run --project stubs/CrmHost -- <activity> <billed> <regarding> <minutes> <state> <status> [description]");
                return;
            }

            var postings = Close(new Organization(Guid.NewGuid()), args[0], bool.Parse(args[1]), args[2], int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]), args.Length > 6 ? args[6] : null);
            if (postings.Count == 0)
            {
                Console.WriteLine("No time posting was created.");
            }

            foreach (Entity posting in postings)
            {
                foreach (var attribute in posting.Attributes)
                {
                    var reference = attribute.Value as EntityReference;
                    Console.WriteLine(attribute.Key + ": " + (reference == null ? attribute.Value : reference.LogicalName + " " + reference.Id + " " + reference.Name));
                }
            }
        }

        // Creates the caller's resource and the activity, closes it, and returns the postings.
        public static DataCollection<Entity> Close(Organization organization, string activity, bool? billed, string regarding, int minutes, int state, int status, string description)
        {
            organization.Create(new Entity("privavia_resource")
            {
                ["privavia_user"] = new EntityReference("systemuser", organization.UserId),
                ["privavia_defaultworktypeid"] = new EntityReference("privavia_worktype", organization.Create(new Entity("privavia_worktype"))),
            });
            Entity record = new Entity(activity) { ["actualdurationminutes"] = minutes, ["description"] = description };
            if (billed != null)
            {
                record["privavia_isbilled"] = billed;
            }

            if (regarding != "none")
            {
                string[] parts = regarding.Split(':');
                Guid regardingId = organization.Create(new Entity(parts[0]) { ["name"] = parts[1] });
                record["regardingobjectid"] = new EntityReference(parts[0], regardingId) { Name = parts[1] };
            }

            organization.Register(new ActivityComplete());
            organization.Execute(new SetStateRequest
            {
                EntityMoniker = new EntityReference(activity, organization.Create(record)),
                State = new OptionSetValue(state),
                Status = new OptionSetValue(status),
            });
            return organization.All("privavia_timeposting");
        }
    }
}
