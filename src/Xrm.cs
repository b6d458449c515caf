// The organization's early-bound classes, with only the members that ActivityComplete uses.
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

[assembly: ProxyTypesAssembly]

namespace Xrm
{
    /// <summary>
    /// Each set property calls CreateQuery anew, so every read starts a fresh LINQ query.
    /// Enumerating one makes the context send a RetrieveMultiple request to the service given in
    /// the constructor, and each row comes back as the class named in the type argument.
    /// </summary>
    public class XrmContext : OrganizationServiceContext
    {
        public XrmContext(IOrganizationService service) : base(service)
        {
        }

        public IQueryable<privavia_resource> privavia_resourceSet => this.CreateQuery<privavia_resource>();

        /// <summary>
        /// Queries the activitypointer logical name, which spans every activity type, so one query
        /// finds an activity whatever its kind.
        /// </summary>
        public IQueryable<ActivityPointer> ActivityPointerSet => this.CreateQuery<ActivityPointer>();

        public IQueryable<Task> TaskSet => this.CreateQuery<Task>();

        public IQueryable<PhoneCall> PhoneCallSet => this.CreateQuery<PhoneCall>();

        public IQueryable<Letter> LetterSet => this.CreateQuery<Letter>();

        public IQueryable<Fax> FaxSet => this.CreateQuery<Fax>();

        public IQueryable<Appointment> AppointmentSet => this.CreateQuery<Appointment>();

        public IQueryable<ServiceAppointment> ServiceAppointmentSet => this.CreateQuery<ServiceAppointment>();
    }

    /// <summary>
    /// CreateQuery and the proxy-types lookup map this class to privavia_resource through the
    /// EntityLogicalName attribute. The constant passed to the base constructor gives new instances
    /// the same name.
    /// </summary>
    [EntityLogicalName("privavia_resource")]
    public class privavia_resource : Entity
    {
        public const string EntityLogicalName = "privavia_resource";

        public privavia_resource() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// Read-only. GetAttributeValue gives null when the row has no privavia_user value or the
        /// column was not retrieved, so callers must check the reference before using it.
        /// </summary>
        [AttributeLogicalName("privavia_user")]
        public EntityReference privavia_user => this.GetAttributeValue<EntityReference>("privavia_user");
    }

    [EntityLogicalName("activitypointer")]
    public class ActivityPointer : Entity
    {
        public const string EntityLogicalName = "activitypointer";

        public ActivityPointer() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// Lets each activity subclass pass its own logical name, so a Task is still an
        /// ActivityPointer in code but is created and queried as task.
        /// </summary>
        protected ActivityPointer(string logicalName) : base(logicalName)
        {
        }

        /// <summary>
        /// Maps Id to the activityid column, so a LINQ filter on Id is sent as a condition on
        /// activityid. The accessors just pass through to Entity.Id.
        /// </summary>
        [AttributeLogicalName("activityid")]
        public override Guid Id { get => base.Id; set => base.Id = value; }

        [AttributeLogicalName("statuscode")]
        public OptionSetValue StatusCode => this.GetAttributeValue<OptionSetValue>("statuscode");

        [AttributeLogicalName("regardingobjectid")]
        public EntityReference RegardingObjectId => this.GetAttributeValue<EntityReference>("regardingobjectid");

        [AttributeLogicalName("description")]
        public string Description => this.GetAttributeValue<string>("description");

        /// <summary>
        /// Nullable, so a row without a recorded duration reads as null rather than 0.
        /// </summary>
        [AttributeLogicalName("actualdurationminutes")]
        public int? ActualDurationMinutes => this.GetAttributeValue<int?>("actualdurationminutes");
    }

    [EntityLogicalName("task")]
    public class Task : ActivityPointer
    {
        /// <summary>
        /// new hides the base constant, so Task.EntityLogicalName is task while
        /// ActivityPointer.EntityLogicalName stays activitypointer. The same holds for each
        /// subclass below.
        /// </summary>
        public new const string EntityLogicalName = "task";

        public Task() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// An unset flag reads as null, kept apart from an explicit false. ActivityPointer does not
        /// declare this attribute, so each activity class below declares it itself.
        /// </summary>
        [AttributeLogicalName("privavia_isbilled")]
        public bool? privavia_IsBilled => this.GetAttributeValue<bool?>("privavia_isbilled");
    }

    [EntityLogicalName("phonecall")]
    public class PhoneCall : ActivityPointer
    {
        public new const string EntityLogicalName = "phonecall";

        public PhoneCall() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("privavia_isbilled")]
        public bool? privavia_IsBilled => this.GetAttributeValue<bool?>("privavia_isbilled");
    }

    [EntityLogicalName("letter")]
    public class Letter : ActivityPointer
    {
        public new const string EntityLogicalName = "letter";

        public Letter() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("privavia_isbilled")]
        public bool? privavia_IsBilled => this.GetAttributeValue<bool?>("privavia_isbilled");
    }

    [EntityLogicalName("fax")]
    public class Fax : ActivityPointer
    {
        public new const string EntityLogicalName = "fax";

        public Fax() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("privavia_isbilled")]
        public bool? privavia_IsBilled => this.GetAttributeValue<bool?>("privavia_isbilled");
    }

    [EntityLogicalName("appointment")]
    public class Appointment : ActivityPointer
    {
        public new const string EntityLogicalName = "appointment";

        public Appointment() : base(EntityLogicalName)
        {
        }

        [AttributeLogicalName("privavia_isbilled")]
        public bool? privavia_IsBilled => this.GetAttributeValue<bool?>("privavia_isbilled");
    }

    [EntityLogicalName("serviceappointment")]
    public class ServiceAppointment : ActivityPointer
    {
        public new const string EntityLogicalName = "serviceappointment";

        public ServiceAppointment() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// Reads the same privavia_isbilled attribute as the other classes' flag, under the
        /// property name privavia_IsBIled.
        /// </summary>
        [AttributeLogicalName("privavia_isbilled")]
        public bool? privavia_IsBIled => this.GetAttributeValue<bool?>("privavia_isbilled");
    }

    /// <summary>
    /// Declares only its logical name, so its values are set and read through the Entity indexer;
    /// privavia_project and privavia_projecttask below are the same.
    /// </summary>
    [EntityLogicalName("privavia_timeposting")]
    public class privavia_timeposting : Entity
    {
        public const string EntityLogicalName = "privavia_timeposting";

        public privavia_timeposting() : base(EntityLogicalName)
        {
        }
    }

    [EntityLogicalName("privavia_project")]
    public class privavia_project : Entity
    {
        public const string EntityLogicalName = "privavia_project";

        public privavia_project() : base(EntityLogicalName)
        {
        }
    }

    [EntityLogicalName("privavia_projecttask")]
    public class privavia_projecttask : Entity
    {
        public const string EntityLogicalName = "privavia_projecttask";

        public privavia_projecttask() : base(EntityLogicalName)
        {
        }
    }
}
