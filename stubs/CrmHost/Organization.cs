// A plain stand-in for the CRM server, not the real one: it holds the organization's records in
// memory, does the platform's work for the messages that the plug-in and the start send, and
// serves the plug-ins that it runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace CrmHost
{
    public class Organization : IOrganizationService, IOrganizationServiceFactory, IServiceProvider
    {
        private static readonly string[] Activities = { "task", "phonecall", "letter", "fax", "appointment", "serviceappointment" };
        private readonly List<Entity> records;
        private readonly List<IPlugin> plugins;
        private readonly IPluginExecutionContext context;

        public Organization(Guid userId) : this(new List<Entity>(), new List<IPlugin>(), userId, null)
        {
        }

        // The organization as one plug-in execution sees it, with that execution's context.
        private Organization(List<Entity> records, List<IPlugin> plugins, Guid userId, IPluginExecutionContext context)
        {
            this.records = records;
            this.plugins = plugins;
            this.UserId = userId;
            this.context = context;
        }

        public Guid UserId { get; }

        // Registers a plug-in post-operation on SetState.
        public void Register(IPlugin plugin)
        {
            this.plugins.Add(plugin);
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return new Organization(this.records, this.plugins, userId ?? this.UserId, this.context);
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
            {
                return this.context;
            }

            return serviceType == typeof(IOrganizationServiceFactory) ? this : null;
        }

        public Guid Create(Entity entity)
        {
            Entity record = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            record.Attributes.AddRange(entity.Attributes);
            record[Activities.Contains(record.LogicalName) ? "activityid" : record.LogicalName + "id"] = record.Id;
            this.records.Add(record);
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            Entity result = new Entity(entityName, id);
            result.Attributes.AddRange(this.Find(entityName, id).Attributes.Where(a => a.Value != null && (columnSet.AllColumns || columnSet.Columns.Contains(a.Key))));
            return result;
        }

        // Answers Equal conditions, "activitypointer" from every activity, each result of the
        // registered plug-in's early-bound class for the queried entity.
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression expression = (QueryExpression)query;
            Type type = this.plugins.SelectMany(p => p.GetType().Assembly.GetTypes())
                .FirstOrDefault(t => t.GetCustomAttribute<EntityLogicalNameAttribute>()?.LogicalName == expression.EntityName) ?? typeof(Entity);
            EntityCollection results = new EntityCollection();
            foreach (Entity record in this.records.Where(r => r.LogicalName == expression.EntityName || (expression.EntityName == "activitypointer" && Activities.Contains(r.LogicalName))))
            {
                if (expression.Criteria.Conditions.All(c => c.Operator == ConditionOperator.Equal && record.Contains(c.AttributeName) && Equals(record[c.AttributeName] is EntityReference reference ? reference.Id : record[c.AttributeName], c.Values[0])))
                {
                    Entity result = (Entity)Activator.CreateInstance(type);
                    result.LogicalName = expression.EntityName;
                    result.Id = record.Id;
                    result.Attributes.AddRange(this.Retrieve(record.LogicalName, record.Id, expression.ColumnSet).Attributes);
                    results.Entities.Add(result);
                }
            }

            return results;
        }

        // Runs a query, or sets an activity's state and status and then each plug-in registered on
        // SetState, one level deeper than the execution that sends the request.
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is RetrieveMultipleRequest retrieve)
            {
                return new RetrieveMultipleResponse { Results = { ["EntityCollection"] = this.RetrieveMultiple(retrieve.Query) } };
            }

            if (!(request is SetStateRequest setState))
            {
                throw new NotSupportedException(request.RequestName);
            }

            Entity record = this.Find(setState.EntityMoniker.LogicalName, setState.EntityMoniker.Id);
            record["statecode"] = setState.State;
            record["statuscode"] = setState.Status;
            foreach (IPlugin plugin in this.plugins.ToList())
            {
                var execution = new RemoteExecutionContext { UserId = this.UserId, Depth = (this.context?.Depth ?? 0) + 1, MessageName = "SetState", Stage = 40 };
                execution.InputParameters.AddRange(setState.Parameters);
                plugin.Execute(new Organization(this.records, this.plugins, this.UserId, execution));
            }

            return new SetStateResponse();
        }

        public void Update(Entity entity) => throw new NotSupportedException();

        public void Delete(string entityName, Guid id) => throw new NotSupportedException();

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException();

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException();

        private Entity Find(string entityName, Guid id)
        {
            return this.records.Single(r => r.LogicalName == entityName && r.Id == id);
        }
    }
}
