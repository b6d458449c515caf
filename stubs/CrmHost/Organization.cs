// A plain stand-in for the CRM server, not the real one: it holds the records in memory and does
// the platform's work for what the plug-in and the start send.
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

        public Organization(Guid userId, IPluginExecutionContext context = null, List<Entity> records = null, List<IPlugin> plugins = null)
        {
            this.records = records ?? new List<Entity>();
            this.plugins = plugins ?? new List<IPlugin>();
            this.UserId = userId;
            this.context = context;
        }

        public Guid UserId { get; }

        public void Register(IPlugin plugin) => this.plugins.Add(plugin);

        public IOrganizationService CreateOrganizationService(Guid? userId) => new Organization(userId ?? this.UserId, this.context, this.records, this.plugins);

        public object GetService(Type serviceType) => serviceType == typeof(IPluginExecutionContext) ? this.context : serviceType == typeof(IOrganizationServiceFactory) ? (object)this : null;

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
            // Find uses Single, so a missing record throws InvalidOperationException here, where
            // the real service returns a fault.
            result.Attributes.AddRange(this.Find(entityName, id).Attributes.Where(a => a.Value != null && (columnSet.AllColumns || columnSet.Columns.Contains(a.Key))));
            return result;
        }

        // Answers Equal conditions, "activitypointer" from every activity, in the plug-in's classes.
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

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is RetrieveMultipleRequest retrieve)
            {
                return new RetrieveMultipleResponse { Results = { ["EntityCollection"] = this.RetrieveMultiple(retrieve.Query) } };
            }

            // Any request other than RetrieveMultiple or SetState fails this cast with
            // InvalidCastException, while the real service handles many more.
            SetStateRequest setState = (SetStateRequest)request;
            Entity record = this.Find(setState.EntityMoniker.LogicalName, setState.EntityMoniker.Id);
            record["statecode"] = setState.State;
            record["statuscode"] = setState.Status;
            // Runs every registered plug-in after each SetState, whatever entity or step it was
            // registered for, unlike the platform, which runs only steps registered for that
            // message and entity.
            foreach (IPlugin plugin in this.plugins)
            {
                var execution = new RemoteExecutionContext { UserId = this.UserId, Depth = (this.context?.Depth ?? 0) + 1, MessageName = "SetState", Stage = 40 };
                execution.InputParameters.AddRange(setState.Parameters);
                plugin.Execute(new Organization(this.UserId, execution, this.records, this.plugins));
            }

            return new SetStateResponse();
        }

        public DataCollection<Entity> All(string entityName) => this.RetrieveMultiple(new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) }).Entities;

        /// <summary>
        /// Throws here, where the real service updates the record.
        /// </summary>
        public void Update(Entity entity) => throw new NotSupportedException();

        public void Delete(string entityName, Guid id) => throw new NotSupportedException();

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException();

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException();

        private Entity Find(string entityName, Guid id) => this.records.Single(r => r.LogicalName == entityName && r.Id == id);
    }
}
