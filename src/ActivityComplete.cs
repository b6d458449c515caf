/*
 * When an activity changes state through the EntityMoniker input, this plugin records billed time
 * for it. Execute loads the caller's resource records and the generic activity record, then reads
 * the type-specific record to check its privavia_isbilled flag. If the flag is true and the status
 * code is not one that the activity type excludes, it calls PostTime. PostTime builds one
 * privavia_timeposting linked to the activity's regarding record and the caller's first resource,
 * and creates it only when the regarding type is one it maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xrm;

namespace TimeAndBillingActivities
{
    public class ActivityComplete : IPlugin
    {
        public void Execute(IServiceProvider serviceprovider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceprovider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceprovider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as the calling user, so the queries below and the Create in
            // PostTime run with that user's permissions.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            // Every LINQ query on _context goes through this same service.
            XrmContext _context = new XrmContext(service);

            // Returns when Depth is above 1, so nested executions, such as those started by the
            // Create in PostTime, add no time entry.
            if (context.Depth > 1)
            {
                return;
            }

            // Nothing happens unless EntityMoniker is present and holds an EntityReference; its Id
            // and LogicalName identify the activity whose state is changing.
            if (context.InputParameters.Contains("EntityMoniker") && context.InputParameters["EntityMoniker"] is EntityReference)
            {
                var entity = context.InputParameters["EntityMoniker"] as EntityReference;
                // Finds the billing resources whose user is the caller. PostTime reads only
                // the first, resource[0], so a caller with no resource record makes that index
                // throw.
                var resource = _context.privavia_resourceSet.Where(r => r.privavia_user.Id == context.UserId).ToList();
                // The activity pointer supplies the fields common to all activity types that
                // PostTime reads: StatusCode, RegardingObjectId, Description and
                // ActualDurationMinutes. If no row matches, no posting is made.
                ActivityPointer activity = _context.ActivityPointerSet.Where(a => a.Id == entity.Id).FirstOrDefault();

                if (activity != null)
                {
                    // Each branch loads its own type-specific record, because privavia_isbilled is
                    // read from that record and not from the activity pointer. LogicalName holds a
                    // single value, so at most one branch runs.
                    if (entity.LogicalName.ToLower() == "task")
                    {
                        Task taskRecord = _context.TaskSet.Where(tas => tas.Id == entity.Id).FirstOrDefault();
                        // Contains requires the attribute to be present on the retrieved record,
                        // so a record without the flag is skipped like an unbilled one.
                        if (taskRecord != null && taskRecord.Contains("privavia_isbilled") && taskRecord.privavia_IsBilled == true)
                        {
                            // The status code that blocks posting differs by type. Here a task
                            // with status code 6 is skipped, and any other value posts time.
                            if (activity.StatusCode.Value != 6)
                            {
                                this.PostTime(service, activity, resource);
                            }
                        }
                    }

                    if (entity.LogicalName.ToLower() == "phonecall")
                    {
                        PhoneCall phoneCall = _context.PhoneCallSet.Where(p => p.Id == entity.Id).FirstOrDefault();
                        if (phoneCall != null && phoneCall.Contains("privavia_isbilled") && phoneCall.privavia_IsBilled == true)
                        {
                            if (activity.StatusCode.Value != 3)
                            {
                                this.PostTime(service, activity, resource);
                            }
                        }
                    }

                    if (entity.LogicalName.ToLower() == "letter")
                    {
                        Letter letter = _context.LetterSet.Where(l => l.Id == entity.Id).FirstOrDefault();
                        if (letter != null && letter.Contains("privavia_isbilled") && letter.privavia_IsBilled == true)
                        {
                            if (activity.StatusCode.Value != 5)
                            {
                                this.PostTime(service, activity, resource);
                            }
                        }
                    }

                    if (entity.LogicalName.ToLower() == "fax")
                    {
                        Fax fax = _context.FaxSet.Where(f => f.Id == entity.Id).FirstOrDefault();
                        if (fax != null && fax.Contains("privavia_isbilled") && fax.privavia_IsBilled == true)
                        {
                            if (activity.StatusCode.Value != 5)
                            {
                                this.PostTime(service, activity, resource);
                            }
                        }
                    }

                    if (entity.LogicalName.ToLower() == "appointment")
                    {
                        Appointment appointment = _context.AppointmentSet.Where(a => a.Id == entity.Id).FirstOrDefault();
                        if (appointment != null && appointment.Contains("privavia_isbilled") && appointment.privavia_IsBilled == true)
                        {
                            if (activity.StatusCode.Value != 4)
                            {
                                this.PostTime(service, activity, resource);
                            }
                        }
                    }

                    if (entity.LogicalName.ToLower() == "serviceappointment")
                    {
                        ServiceAppointment serviceAppointment = _context.ServiceAppointmentSet.Where(s => s.Id == entity.Id).FirstOrDefault();
                        // privavia_IsBIled is the property name as it stands for service
                        // appointments.
                        if (serviceAppointment != null && serviceAppointment.Contains("privavia_isbilled") && serviceAppointment.privavia_IsBIled == true)
                        {
                            // Service appointments exclude two status codes; 9 or 10 skips the
                            // posting.
                            if (activity.StatusCode.Value != 9 && activity.StatusCode.Value != 10)
                            {
                                this.PostTime(service, activity, resource);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds and creates one time posting from the activity. It takes the caller's resource
        /// list, reads only its first element and returns without writing when the activity has no
        /// regarding record.
        /// </summary>
        private void PostTime(IOrganizationService service, ActivityPointer activity, List<privavia_resource> resource)
        {
            if (activity.RegardingObjectId == null)
            {
                return;
            }

            Entity posting = new Entity { LogicalName = privavia_timeposting.EntityLogicalName };
            // The resource is read before the regarding type is checked, so this Retrieve runs
            // even when no posting is saved.
            Entity res = service.Retrieve(privavia_resource.EntityLogicalName, resource[0].Id, new Microsoft.Xrm.Sdk.Query.ColumnSet("privavia_defaultworktypeid"));
            bool saveTimeCard = false;

            // Each mapped regarding type fills its own lookup. For example, an activity regarding
            // an incident sets privavia_caseid and marks the card for saving.
            if (activity.RegardingObjectId.LogicalName.ToLower() == "account")
            {
                posting.Attributes["privavia_accountid"] = new EntityReference(activity.RegardingObjectId.LogicalName, activity.RegardingObjectId.Id);
                saveTimeCard = true;
            }

            if (activity.RegardingObjectId.LogicalName.ToLower() == "contact")
            {
                posting.Attributes["privavia_contactid"] = new EntityReference(activity.RegardingObjectId.LogicalName, activity.RegardingObjectId.Id);
                saveTimeCard = true;
            }

            if (activity.RegardingObjectId.LogicalName.ToLower() == privavia_project.EntityLogicalName)
            {
                posting.Attributes["privavia_projectid"] = new EntityReference(activity.RegardingObjectId.LogicalName, activity.RegardingObjectId.Id);
                saveTimeCard = true;
            }

            if (activity.RegardingObjectId.LogicalName.ToLower() == privavia_projecttask.EntityLogicalName)
            {
                posting.Attributes["privavia_projecttaskid"] = new EntityReference(activity.RegardingObjectId.LogicalName, activity.RegardingObjectId.Id);
                saveTimeCard = true;
            }

            if (activity.RegardingObjectId.LogicalName.ToLower() == "incident")
            {
                posting.Attributes["privavia_caseid"] = new EntityReference(activity.RegardingObjectId.LogicalName, activity.RegardingObjectId.Id);
                saveTimeCard = true;
            }

            // A regarding type outside the five mapped ones, such as an opportunity, leaves
            // saveTimeCard false, so nothing is created.
            if (saveTimeCard)
            {
                // The work type stays empty when the resource has no default work type.
                posting.Attributes["privavia_worktypeid"] = res.GetAttributeValue<EntityReference>("privavia_defaultworktypeid");
                posting.Attributes["privavia_name"] = activity.RegardingObjectId.Name;
                // The posting date is the moment the plugin runs, in UTC, and not a date taken
                // from the activity.
                posting.Attributes["privavia_timepostdate"] = DateTime.UtcNow;
                posting.Attributes["privavia_description"] = activity.Description;
                posting.Attributes["privavia_resourceid"] = new EntityReference(privavia_resource.EntityLogicalName, resource[0].Id);
                // ActualDurationMinutes is copied unchanged into both billable fields, so a
                // 90-minute call writes 90 to each.
                posting.Attributes["privavia_billablehours"] = activity.ActualDurationMinutes;
                posting.Attributes["privavia_actualbillablehours"] = activity.ActualDurationMinutes;
                // The non-billable field is always set to 0, so the whole duration counts as
                // billable.
                posting.Attributes["privavia_nonbillablehours"] = 0;
                service.Create(posting);
            }
        }
    }
}
