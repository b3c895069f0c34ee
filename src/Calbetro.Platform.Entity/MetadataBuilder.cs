namespace Calbetro.Platform.Entity
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Data.Metadata.Edm;
    using System.Data.Objects;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Extends a loaded EF MetadataWorkspace at runtime by reflection into non-public members of
    /// System.Data.Entity. It adds a "dynamic" entity to the object, conceptual and storage spaces,
    /// with mappings between them. Any change to those internal names breaks it at run time.
    /// </summary>
    internal sealed class MetadataBuilder
    {
        /// <summary>
        /// Shared empty argument list for reflective calls that take no arguments.
        /// </summary>
        private static readonly object[] EmptyArray = new object[0];
        private const string SYSTEM_DATA_MAPPING = "System.Data.Mapping.";
        private const string SYSTEM_DATA_METADATA_EDM = "System.Data.Metadata.Edm.";
        private const BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly MetadataWorkspace workspace;
        private string propertyKey;
        private EntityType dynamicClrType;
        private EntitySet dynamicCSpaceSet;
        private EntitySet dynamicSSpaceSet;

        /// <summary>
        /// EnsureMetadata makes the context load its workspace, so the item collections this
        /// builder edits exist before it touches them.
        /// </summary>
        public static MetadataBuilder CreateMetadataBuilder(DbContext context)
        {
            var objectContext = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)context).ObjectContext;
            var methodInfo = typeof(ObjectContext).GetMethod("EnsureMetadata", BindingFlags.NonPublic | BindingFlags.Instance);
            methodInfo.Invoke(objectContext, EmptyArray);

            return new MetadataBuilder(objectContext.MetadataWorkspace);
        }

        /// <summary>
        /// Adds a link from the dynamic type to itself in every space. Both ends are the same type,
        /// and only multiplicityTo changes the stored shape.
        /// </summary>
        public void AddNavigationProperty(string propertyName, RelationshipMultiplicity multiplicityFrom, RelationshipMultiplicity multiplicityTo)
        {
            var fromType = dynamicCSpaceSet.ElementType;
            var toType = dynamicCSpaceSet.ElementType;

            var objectNavigationProperty = CreateNavigationProperty(dynamicClrType, propertyName, multiplicityTo);
            AddToMembers(dynamicClrType, objectNavigationProperty);

            // C-space navigation property to the same type
            var conceptualNavigationProperty = CreateNavigationProperty(fromType, propertyName, multiplicityTo);
            var conceptualAssociationSet = CreateAssociationSet(fromType, toType, propertyName, multiplicityFrom, multiplicityTo, DataSpace.CSpace);

            // Update the navigation properties with relationship type and end members
            UpdateNavigationPropertyAssociation(conceptualNavigationProperty, conceptualAssociationSet.ElementType);

            AddToMembers(fromType, conceptualNavigationProperty);

            // O/C mapping
            this.CreateAndAddPropertyMapping(objectNavigationProperty, conceptualNavigationProperty, "ObjectNavigationPropertyMapping", DataSpace.OCSpace);

            // A single-valued link is a nullable "qname" column on the dynamic storage table. The
            // column is non-nullable only for One.
            if (multiplicityTo != RelationshipMultiplicity.Many)
            {
                var storageType = dynamicSSpaceSet.ElementType;

                var storageProperty = CreateStorageProperty(propertyName, "qname", multiplicityTo != RelationshipMultiplicity.One);
                var storageAssociation = CreateAssociationSet(storageType, storageType, propertyName, multiplicityFrom, multiplicityTo, DataSpace.SSpace);

                AddToMembers(storageType, storageProperty);
                this.CreateAndAddStorageAssociationMapping(conceptualAssociationSet, storageAssociation, storageProperty);
                return;
            }

            // A many-valued link uses a join table. Column 0 holds the subject and column 1 the
            // object, each tied to the dynamic table by its own storage association.
            var multivalueEntitySet = CreateMultivalueEntityTypeAndSet(propertyName);
            CreateAssociationSet(multivalueEntitySet.ElementType, dynamicSSpaceSet.ElementType, multivalueEntitySet.ElementType.Properties[1].Name, RelationshipMultiplicity.One, RelationshipMultiplicity.Many, DataSpace.SSpace);
            CreateAssociationSet(multivalueEntitySet.ElementType, dynamicSSpaceSet.ElementType, multivalueEntitySet.ElementType.Properties[0].Name, RelationshipMultiplicity.One, RelationshipMultiplicity.Many, DataSpace.SSpace);
            CreateAndAddStorageAssociationMapping(
                conceptualAssociationSet,
                dynamicSSpaceSet.ElementType,
                dynamicSSpaceSet.ElementType,
                multivalueEntitySet.ElementType.Properties[1],
                multivalueEntitySet.ElementType.Properties[0],
                multivalueEntitySet);
        }

        /// <summary>
        /// The property is added to the object, conceptual and storage types and mapped O/C and
        /// C/S. The xsd local name is also looked up as the store type name, so both must exist
        /// under that name.
        /// </summary>
        public void AddPrimitiveProperty(string propertyName, string propertyTypeName, RelationshipMultiplicity multiplicity)
        {
            var nullable = multiplicity != RelationshipMultiplicity.One;
            var propertyType = Entity.N3Types.N3ToEdmPrimitiveType(Calbetro.Logics.NTriples.N3.Xsd.Ns.CreateName(propertyTypeName));
            
            // O space property
            var objectProperty = this.CreateClrProperty(this.dynamicClrType, propertyType, propertyName, nullable);
            this.AddToMembers(this.dynamicClrType, objectProperty);

            // C space property
            var conceptualProperty = this.CreatePrimitiveProperty(propertyType, propertyName, nullable);
            this.AddToMembers(this.dynamicCSpaceSet.ElementType, conceptualProperty);
            
            // Add O/C mapping
            this.CreateAndAddPropertyMapping(objectProperty, conceptualProperty, "ObjectPropertyMapping", DataSpace.OCSpace);

            // S space property
            var storageProperty = this.CreateStorageProperty(propertyName, propertyTypeName, nullable);
            this.AddToMembers(this.dynamicSSpaceSet.ElementType, storageProperty);

            // Add S/C mapping
            this.CreateAndAddStorageScalarMapping(conceptualProperty, storageProperty);
        }

        /// <summary>
        /// Registers the dynamic type and its sets at once. Every later Add call depends on the
        /// fields set here.
        /// </summary>
        public MetadataBuilder(MetadataWorkspace ws)
        {
            propertyKey = string.Empty;
            workspace = ws;

            RegisterDynamicObjectMapping();
        }

        /// <summary>
        /// Loaded member lists are read-only. The flag is cleared, the member added, and the flag
        /// set again.
        /// </summary>
        private void AddToMembers(MetadataItem item, EdmMember member)
        {
            var membersField = typeof(StructuralType).GetField("_members", BindingFlags.NonPublic | BindingFlags.Instance);
            var members = membersField.GetValue(item) as IList<EdmMember>;
            var readonlyField = members.GetType().BaseType.GetField("_readOnly", BindingFlags.NonPublic | BindingFlags.Instance);
            readonlyField.SetValue(members, false);

            // EntityType caches its properties. Clearing the cache makes it rebuild and include
            // the new member.
            if (item is EntityType)
            {
                // O needs to be pushed to null
                var propertiesField = typeof(EntityType).GetField("_properties", BindingFlags.NonPublic | BindingFlags.Instance);
                propertiesField.SetValue(item, null);
            }

            members.Add(member);
            readonlyField.SetValue(members, true);
        }

        /// <summary>
        /// The container's set list wraps an inner Source list. The set is added there, and that
        /// list's read-only flag is toggled around the Add.
        /// </summary>
        private void AddToEntitySets(EntityContainer container, EntitySetBase member)
        {
            var baseEntitySetsField = typeof(EntityContainer)
                .GetField("_baseEntitySets", BindingFlags.NonPublic | BindingFlags.Instance);
            var baseEntitySets = baseEntitySetsField.GetValue(container) as IList<EntitySetBase>;
            var sourceProperty = baseEntitySets.GetType().GetProperty("Source", BindingFlags.NonPublic | BindingFlags.Instance);
            baseEntitySets = sourceProperty.GetValue(baseEntitySets, new object[0]) as IList<EntitySetBase>;
            var readonlyField = baseEntitySets.GetType().BaseType.GetField("_readOnly", BindingFlags.NonPublic | BindingFlags.Instance);

            readonlyField.SetValue(baseEntitySets, false);
            baseEntitySets.Add(member);
            readonlyField.SetValue(baseEntitySets, true);
        }

        /// <summary>
        /// Adds through the collection's inner Source list, toggling its read-only flag the same
        /// way as AddToMembers.
        /// </summary>
        private void AddToMetadataCollection(ItemCollection collection, GlobalItem member)
        {
            var sourceProperty = collection.GetType()
                .GetProperty("Source", BindingFlags.NonPublic | BindingFlags.Instance);
            var items = sourceProperty.GetValue(collection, new object[0]) as ICollection<GlobalItem>;
            var readonlyField = items.GetType()
                .GetField("_readOnly", BindingFlags.Instance | BindingFlags.NonPublic);
            readonlyField.SetValue(items, false);
            items.Add(member);
            readonlyField.SetValue(items, true);
        }

        private EdmMember CreateNavigationProperty(EntityType type, string name, RelationshipMultiplicity multiplicity)
        {
            // A Many end is typed as a collection of the entity; any other end as the entity
            // itself.
            var edmType = multiplicity == RelationshipMultiplicity.Many ? type.GetCollectionType() : (EdmType)type;
            var typeUsage = TypeUsage.CreateDefaultTypeUsage(edmType);
            return Activator.CreateInstance(
                typeof(NavigationProperty),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { name, typeUsage }, null) as EdmMember;
        }

        private EdmProperty CreateClrProperty(EntityType entityType, EdmType propertyType, string name, bool nullable)
        {
            var edmTypeUsage = CreatePropertyTypeUsage(propertyType, nullable);
            return Activator.CreateInstance(
                typeof(EdmProperty),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { name, edmTypeUsage }, null) as EdmProperty;
        }

        private EdmProperty CreatePrimitiveProperty(EdmType propertyType, string name, bool nullable)
        {
            var edmTypeUsage = CreatePropertyTypeUsage(propertyType, nullable);

            return Activator.CreateInstance(
                typeof(EdmProperty),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { name, edmTypeUsage }, null) as EdmProperty;
        }

        private EdmProperty CreateStorageProperty(string name, string propertyTypeName, bool nullable)
        {
            var propertyType = workspace.GetType(propertyTypeName, "Calbetro", DataSpace.SSpace);
            var edmTypeUsage = CreatePropertyTypeUsage(propertyType, nullable);

            return Activator.CreateInstance(
                typeof(EdmProperty),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { name, edmTypeUsage }, null) as EdmProperty;
        }

        /// <summary>
        /// Builds a TypeUsage whose only facet is Nullable, through the internal factories.
        /// </summary>
        private static TypeUsage CreatePropertyTypeUsage(EdmType propertyType, bool nullable)
        {
            var nullablePropertyInfo = typeof(MetadataItem)
                .GetProperty("NullableFacetDescription", BindingFlags.NonPublic | BindingFlags.Static);
            var nullableFacetDescription = nullablePropertyInfo.GetValue(null, EmptyArray);
            var createMethodInfo = typeof(Facet)
                .GetMethod("Create", BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(FacetDescription), typeof(object) }, null);
            var facet = createMethodInfo.Invoke(null, new object[] { nullableFacetDescription, nullable }) as Facet;
            var facets = new Facet[] { facet };

            var edmTypeUsageCreateMethodInfo = typeof(TypeUsage)
                .GetMethod("Create", BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(EdmType), typeof(IEnumerable<Facet>) }, null);
            return edmTypeUsageCreateMethodInfo.Invoke(null, new object[] { propertyType, facets }) as TypeUsage;
        }

        /// <summary>
        /// Relies on the end order set in CreateAssociationSet: index 1 is the from end and index 0
        /// the to end.
        /// </summary>
        private void UpdateNavigationPropertyAssociation(EdmMember navigationProperty, AssociationType association)
        {
            var fromEndMember = association.RelationshipEndMembers[1];
            var toEndMember = association.RelationshipEndMembers[0];

            var fromEndMemberPropInfo = typeof(NavigationProperty).GetProperty("FromEndMember");
            fromEndMemberPropInfo.SetValue(navigationProperty, fromEndMember, EmptyArray);

            var toEndMemberPropInfo = typeof(NavigationProperty).GetProperty("ToEndMember");
            toEndMemberPropInfo.SetValue(navigationProperty, toEndMember, EmptyArray);

            var relationshipTypePropInfo = typeof(NavigationProperty).GetProperty("RelationshipType");
            relationshipTypePropInfo.SetValue(navigationProperty, association, EmptyArray);
        }

        /// <summary>
        /// Names the association "&lt;fromType&gt;_&lt;propertyName&gt;", e.g. "dynamic_tags" for
        /// fromType "dynamic" and property "tags". It counts as a foreign key only in the storage
        /// space.
        /// </summary>
        private AssociationSet CreateAssociationSet(
            EntityType fromType,
            EntityType toType,
            string propertyName,
            RelationshipMultiplicity multiplicityFrom,
            RelationshipMultiplicity multiplicityTo,
            DataSpace dataSpace)
        {
            var fromRefType = Activator.CreateInstance(
                typeof(RefType),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { fromType }, null);
            var toRefType = Activator.CreateInstance(
                typeof(RefType),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { toType }, null);
            var from = Activator.CreateInstance(
                typeof(AssociationEndMember),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { "from_" + fromType.Name, fromRefType, multiplicityFrom }, null) as EdmMember;
            var to = Activator.CreateInstance(
                typeof(AssociationEndMember),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { "to_" + toType.Name, toRefType, multiplicityTo }, null) as EdmMember;
            var association = Activator.CreateInstance(
                typeof(AssociationType),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { fromType.Name + "_" + propertyName, fromType.NamespaceName, dataSpace == DataSpace.SSpace, dataSpace }, null) as AssociationType;

            // The association is sealed before its ends are added. AddToMembers writes the member
            // list directly, so it still accepts them.
            var setReadOnlyMethod = typeof(MetadataItem).GetMethod("SetReadOnly", BindingFlags.NonPublic | BindingFlags.Instance);
            setReadOnlyMethod.Invoke(association, EmptyArray);
            var declaringTypeField = typeof(EdmMember)
                .GetField("_declaringType", BindingFlags.NonPublic | BindingFlags.Instance);

            // "to" must go in first and "from" second, giving RelationshipEndMembers[0] = to and
            // [1] = from. The navigation and mapping code index the ends this way.
            AddToMembers(association, to);
            AddToMembers(association, from);

            //AssociationSet
            ItemCollection itemCollection = null;
            this.workspace.TryGetItemCollection(dataSpace, out itemCollection);
            var container = itemCollection.Single(s => s is EntityContainer) as EntityContainer;
            var assocSet = Activator.CreateInstance(
                typeof(AssociationSet),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { association.Name, association }, null) as AssociationSet;
            Activator.CreateInstance(
                typeof(AssociationSet),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { association.Name, association }, null);

            // Exactly one set per element type must exist in the container, or Single throws. For
            // a self-link both lookups return the same set.
            var fromSet = container.BaseEntitySets.Single(s => s.ElementType == fromType);
            var toSet = container.BaseEntitySets.Single(s => s.ElementType == toType);
            
            var fromOwner = Activator.CreateInstance(
                typeof(AssociationSetEnd),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { fromSet, assocSet, from }, null);
            var toOwner = Activator.CreateInstance(
                typeof(AssociationSetEnd),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { toSet, assocSet, to }, null);

            var addEndMethod = typeof(AssociationSet).GetMethod("AddAssociationSetEnd", BindingFlags.NonPublic | BindingFlags.Instance);
            addEndMethod.Invoke(assocSet, new object[] { toOwner });
            addEndMethod.Invoke(assocSet, new object[] { fromOwner });

            setReadOnlyMethod.Invoke(assocSet, EmptyArray);
            AddToEntitySets(container, assocSet);
            AddToMetadataCollection(itemCollection, association);

            return assocSet;
        }

        private void CreateAndAddPropertyMapping(EdmMember fromProperty, EdmMember toProperty, string mappingClassName, DataSpace dataSpace)
        {
            ItemCollection itemCollection = null;
            this.workspace.TryGetItemCollection(dataSpace, out itemCollection);
            
            var mappingItemCollection = itemCollection as System.Data.Mapping.MappingItemCollection;
            var mappingType = typeof(EdmProperty).Assembly.GetType(SYSTEM_DATA_MAPPING + mappingClassName);
            var mapping = Activator.CreateInstance(
                mappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { toProperty, fromProperty }, null);

            // Key of the existing O/C type mapping, "ns.Type:ns.Type", e.g. "N1.T1:N2.T2". The new
            // member map is appended to it.
            var realKey = string.Format("{0}.{1}:{2}.{3}", fromProperty.DeclaringType.NamespaceName, fromProperty.DeclaringType.Name, toProperty.DeclaringType.NamespaceName, toProperty.DeclaringType.Name);
            var mapItem = mappingItemCollection.GetValue(realKey, false);

            var addMemberMapMethodInfo = mapItem.GetType().GetMethod("AddMemberMap", BindingFlags.NonPublic | BindingFlags.Instance);
            addMemberMapMethodInfo.Invoke(mapItem, new object[] { mapping });
        }

        /// <summary>
        /// A single-valued link lives on the from end's table. The from side maps to that table's
        /// key and the to side to the new column.
        /// </summary>
        private void CreateAndAddStorageAssociationMapping(AssociationSet association, AssociationSet storageAssociation, EdmMember storageProperty)
        {
            ItemCollection space = null;
            var res = this.workspace.TryGetItemCollection(DataSpace.SSpace, out space);
            var fromStorageType = storageAssociation.ElementType.RelationshipEndMembers[1].GetEntityType();
            var toStorageType = storageAssociation.ElementType.RelationshipEndMembers[0].GetEntityType();

            var storageContainer = space.Single(s => s is EntityContainer) as EntityContainer;
            var storageSet = storageContainer.BaseEntitySets.Single(s => s.ElementType == fromStorageType);

            this.CreateAndAddStorageAssociationMapping(association, fromStorageType, toStorageType, storageProperty, null, storageSet);
        }

        /// <summary>
        /// Builds the association set mapping, its type mapping and one fragment with two end
        /// mappings, each tying a model end's key to a store column. A null store property falls
        /// back to that store type's key.
        /// </summary>
        private void CreateAndAddStorageAssociationMapping(AssociationSet association, EntityType fromStorageType, EntityType toStorageType, EdmMember toStorageProperty, EdmMember fromStorageProperty, EntitySetBase storageSet)
        {
            ItemCollection cspace = null;
            var res = this.workspace.TryGetItemCollection(DataSpace.CSSpace, out cspace);
            var mapItemCollection = cspace as System.Data.Mapping.MappingItemCollection;
            var containerMapping = mapItemCollection.Single();
            
            var modelFromType = association.ElementType.RelationshipEndMembers[1].GetEntityType();
            var modelToType = association.ElementType.RelationshipEndMembers[0].GetEntityType();

            // Each type must have exactly one key property, or Single throws.
            var modelFromStorageProperty = modelFromType.Properties.Single(p => p.IsIdentity());
            var modelToStorageProperty = modelToType.Properties.Single(p => p.IsIdentity());

            var storageFromStorageProperty = fromStorageType.Properties.Single(p => p.IsIdentity());
            var storageToStorageProperty = toStorageType.Properties.Single(p => p.IsIdentity());

            var setMappingType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageAssociationSetMapping");
            var setMapping = Activator.CreateInstance(
                setMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { association, containerMapping }, null);
            var addAssocSetMappingMethodInfo = containerMapping.GetType().GetMethod("AddAssociationSetMapping", BindingFlags.NonPublic | BindingFlags.Instance);
            addAssocSetMappingMethodInfo.Invoke(containerMapping, new object[] { setMapping });

            var typeMappingType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageAssociationTypeMapping");
            var typeMapping = Activator.CreateInstance(
                typeMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { association.ElementType, setMapping }, null);
            var addTypeMappingMethodInfo = setMappingType.GetMethod("AddTypeMapping", BindingFlags.NonPublic | BindingFlags.Instance);
            addTypeMappingMethodInfo.Invoke(setMapping, new object[] { typeMapping });

            var scalarPropMappingType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageScalarPropertyMapping");
            var fromScalarMapping = Activator.CreateInstance(
                scalarPropMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { modelToStorageProperty, toStorageProperty ?? storageToStorageProperty }, null);
            var toScalarMapping = Activator.CreateInstance(
                scalarPropMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { modelFromStorageProperty, fromStorageProperty ?? storageFromStorageProperty }, null);

            var endMappingType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageEndPropertyMapping");
            var fromEnd = Activator.CreateInstance(
                endMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { null }, null);
            var toEnd = Activator.CreateInstance(
                endMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { null }, null);

            var endMemberPropertyInfo = endMappingType.GetProperty("EndMember", BindingFlags.NonPublic | BindingFlags.Instance);
            endMemberPropertyInfo.SetValue(fromEnd, association.ElementType.RelationshipEndMembers[0], EmptyArray);
            endMemberPropertyInfo.SetValue(toEnd, association.ElementType.RelationshipEndMembers[1], EmptyArray);

            var addPropertyInfo = endMappingType.GetMethod("AddProperty", BindingFlags.NonPublic | BindingFlags.Instance);
            addPropertyInfo.Invoke(fromEnd, new object[] { fromScalarMapping });
            addPropertyInfo.Invoke(toEnd, new object[] { toScalarMapping });
            
            var fragmentMappingType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageMappingFragment");
            var fragment = Activator.CreateInstance(
                fragmentMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { storageSet, typeMapping, null }, null);

            var fragmentAddPropertyInfo = fragmentMappingType.GetMethod("AddProperty", BindingFlags.NonPublic | BindingFlags.Instance);
            fragmentAddPropertyInfo.Invoke(fragment, new object[] { fromEnd });
            fragmentAddPropertyInfo.Invoke(fragment, new object[] { toEnd });
            
            // Called on a duplicate condition member. It throws, so a property added twice fails
            // here.
            var addConditionPropMappingAction = new Action<EdmMember>(m => { throw new Exception(string.Format("Duplicate member: {0}", m)); });

            // For a column on the dynamic table, the condition's isNull false means only rows
            // where the column is set count as links.
            if (toStorageProperty != null)
            {
                var conditionType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageConditionPropertyMapping");
                var conditionMapping = Activator.CreateInstance(
                    conditionType,
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { null, toStorageProperty, null, false }, null);

                var addConditionPropertyInfo = fragmentMappingType.GetMethod("AddConditionProperty", BindingFlags.NonPublic | BindingFlags.Instance);
                addConditionPropertyInfo.Invoke(fragment, new object[] { conditionMapping, addConditionPropMappingAction });
            }

            var addFragmentMethodInfo = typeMappingType.GetMethod("AddFragment", BindingFlags.NonPublic | BindingFlags.Instance);
            addFragmentMethodInfo.Invoke(typeMapping, new object[] { fragment });
        }

        /// <summary>
        /// The dynamic set must have exactly one type mapping with one fragment, or Single throws.
        /// The scalar mapping is appended to that fragment.
        /// </summary>
        private void CreateAndAddStorageScalarMapping(EdmProperty property, EdmProperty storageProperty)
        {
            ItemCollection cspace = null;
            var res = this.workspace.TryGetItemCollection(DataSpace.CSSpace, out cspace);
            var mapItemCollection = cspace as System.Data.Mapping.MappingItemCollection;
            var containerMapping = mapItemCollection.Single();

            var type = property.DeclaringType;
            var storageType = storageProperty.DeclaringType;

            ItemCollection space = null;
            this.workspace.TryGetItemCollection(DataSpace.CSpace, out space);
            var container = space.Single(s => s is EntityContainer) as EntityContainer;
            var entitySet = container.BaseEntitySets.Single(s => s.ElementType == type);

            var entitySetMapsPropertyInfo = containerMapping.GetType().GetProperty("EntitySetMaps", BindingFlags.NonPublic | BindingFlags.Instance);
            var setMappingType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageSetMapping");
            var typeMappingsPropertyInfo = setMappingType.GetProperty("TypeMappings", BindingFlags.NonPublic | BindingFlags.Instance);
            var setPropertyInfo = setMappingType.GetProperty("Set", BindingFlags.NonPublic | BindingFlags.Instance);

            var entitySetMaps = entitySetMapsPropertyInfo.GetValue(containerMapping, new object[0]) as IEnumerable<object>;
            var setMapping = entitySetMaps.Single(s => setPropertyInfo.GetValue(s, new object[0]) == entitySet);
            var typeMappings = typeMappingsPropertyInfo.GetValue(setMapping, new object[0]) as IEnumerable<object>;
            
            var firstTypeMapping = typeMappings.Single();
            var mappingFragmentsProperty = firstTypeMapping.GetType().GetProperty("MappingFragments", BindingFlags.NonPublic | BindingFlags.Instance);
            var fragmentMappings = mappingFragmentsProperty.GetValue(firstTypeMapping, new object[0]) as IEnumerable<object>;
            var fragment = fragmentMappings.Single();

            var scalarPropMappingType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageScalarPropertyMapping");
            var mapping = Activator.CreateInstance(
                scalarPropMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { property, storageProperty }, null);

            var fragmentMappingType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageMappingFragment");
            var fragmentAddPropertyInfo = fragmentMappingType.GetMethod("AddProperty", BindingFlags.NonPublic | BindingFlags.Instance);
            fragmentAddPropertyInfo.Invoke(fragment, new object[] { mapping });
        }
        
        /// <summary>
        /// The object-space type wraps the stub CLR class and starts with one non-nullable string
        /// "id".
        /// </summary>
        private EntityType CreateAndAddClrEntityType(Type clrType)
        {
            ItemCollection itemCollection = null;
            this.workspace.TryGetItemCollection(DataSpace.OSpace, out itemCollection);

            var clrEntityTypeType = typeof(EdmProperty).Assembly.GetType("System.Data.Metadata.Edm.ClrEntityType");
            var type = Activator.CreateInstance(
                clrEntityTypeType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { clrType, clrType.Namespace, clrType.Name }, null) as EntityType;
            var idProperty = CreateClrProperty(type, PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.String), "id", false);

            AddToMembers(type, idProperty);
            AddToMetadataCollection(itemCollection, type);

            var setReadOnlyMethod = typeof(MetadataItem).GetMethod("SetReadOnly", BindingFlags.NonPublic | BindingFlags.Instance);
            setReadOnlyMethod.Invoke(type, EmptyArray);
            return type;
        }

        /// <summary>
        /// Both spaces get a type whose only member and key is a non-nullable string "id", in
        /// namespace "Model" or "Model.Store".
        /// </summary>
        private EntitySet CreateEntityTypeAndSet(string name, DataSpace dataSpace)
        {
            ItemCollection space = null;
            this.workspace.TryGetItemCollection(dataSpace, out space);

            // Create CS Type
            var entityTypeType = typeof(EdmProperty).Assembly.GetType("System.Data.Metadata.Edm.EntityType");
            EdmMember prop = null;

            if (dataSpace == DataSpace.CSpace)
            {
                prop = CreatePrimitiveProperty(PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.String), "id", false);
            }
            else
            {
                prop = CreateStorageProperty("id", "string", false);
            }

            var members = new[] { prop };
            var keyMembers = new string[] { "id" };
            var ns = dataSpace == DataSpace.CSpace ? "Model" : "Model.Store";
            var type = Activator.CreateInstance(
                entityTypeType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { name, ns, dataSpace, keyMembers, members }, null) as EntityType;
            AddToMetadataCollection(space, type);

            return CreateEntitySet(space, type);
        }

        /// <summary>
        /// The default set name is "cmw." plus the type name, e.g. "cmw.dynamic". The schema is
        /// always "cmw".
        /// </summary>
        private EntitySet CreateEntitySet(ItemCollection itemCollection, EntityType entityType, string setName = null)
        {
            if (setName == null)
            {
                setName = "cmw." + entityType.Name;
            }

            var entityContainer = itemCollection.Single(s => s is EntityContainer) as EntityContainer;

            var entitySetType = typeof(EdmProperty).Assembly.GetType("System.Data.Metadata.Edm.EntitySet");
            var set = Activator.CreateInstance(
                entitySetType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { entityType.Name, "cmw", setName, null, entityType }, null) as EntitySet;

            var setReadOnlyMethod = typeof(MetadataItem).GetMethod("SetReadOnly", BindingFlags.NonPublic | BindingFlags.Instance);
            setReadOnlyMethod.Invoke(set, EmptyArray);
            AddToEntitySets(entityContainer, set);
            return set;
        }

        /// <summary>
        /// The join table name comes from the dynamic class and the property. Both string columns
        /// form the key, so a subject and object pair can be stored only once.
        /// </summary>
        private EntitySet CreateMultivalueEntityTypeAndSet(string propertyName)
        {
            ItemCollection space = null;
            var dynamicClass = Names.Common.DynamicClass;
            var tableName = N3SchemaBuiltins.MakeMultivalueTable(dynamicClass, propertyName.ToQName(), false).ToClientString();

            this.workspace.TryGetItemCollection(DataSpace.SSpace, out space);

            var entityTypeType = typeof(EdmProperty).Assembly.GetType("System.Data.Metadata.Edm.EntityType");
            
            var propNameSubj = N3SchemaBuiltins.MakePropertyTypeForMultivalueProperty(dynamicClass, 0).ToClientString();
            var propNameObj = N3SchemaBuiltins.MakePropertyTypeForMultivalueProperty(dynamicClass, 1).ToClientString();

            var propSubj = CreateStorageProperty(propNameSubj, "string", false);
            var propObj = CreateStorageProperty(propNameObj, "string", false);

            var members = new[] { propSubj, propObj };
            var keyMembers = new string[] { propSubj.Name, propObj.Name };
            var ns = "Model.Store";
            var type = Activator.CreateInstance(
                entityTypeType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { tableName, ns, DataSpace.SSpace, keyMembers, members }, null) as EntityType;
            AddToMetadataCollection(space, type);
            return CreateEntitySet(space, type, tableName);
        }

        /// <summary>
        /// Uses Properties.Single() on both sides, so it must run while each type still has only
        /// its id.
        /// </summary>
        private void CreateAndAddTypeMapping(string name, EntityType mapFrom, EntitySet mapTo)
        {
            ItemCollection itemCollection = null;
            this.workspace.TryGetItemCollection(DataSpace.OCSpace, out itemCollection);
            var entityTypeMappingType = typeof(EdmProperty).Assembly.GetType("System.Data.Mapping.ObjectTypeMapping");
            var objectTypeMapping = Activator.CreateInstance(
                entityTypeMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { mapFrom, mapTo.ElementType }, null) as GlobalItem;

            var typeMappingCollectionType = typeof(EdmProperty).Assembly.GetType("System.Data.Mapping.DefaultObjectMappingItemCollection");
            var addInternalMappingMethodInfo = typeMappingCollectionType.GetMethod(
                "AddInternalMapping", BindingFlags.NonPublic | BindingFlags.Instance);
            addInternalMappingMethodInfo.Invoke(itemCollection, new object[] { objectTypeMapping });

            this.CreateAndAddPropertyMapping(mapFrom.Properties.Single(), mapTo.ElementType.Properties.Single(), "ObjectPropertyMapping", DataSpace.OCSpace);
        }

        /// <summary>
        /// Maps the conceptual set to the storage set. It also uses Properties.Single(), so it must
        /// run before any property is added.
        /// </summary>
        private void CreateAndAddStorageTypeMapping(string name, EntitySet mapFrom, EntitySet mapTo)
        {
            ItemCollection itemCollection = null;
            this.workspace.TryGetItemCollection(DataSpace.CSSpace, out itemCollection);
            var mapItemCollection = itemCollection as System.Data.Mapping.MappingItemCollection;
            var containerMapping = mapItemCollection.Single();

            var addEntitySetMethodInfo = containerMapping.GetType().GetMethod("AddEntitySetMapping", BindingFlags.NonPublic | BindingFlags.Instance);
            var entitySetMappingType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageEntitySetMapping");
            var entitySetMapping = Activator.CreateInstance(
                entitySetMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { mapFrom, containerMapping }, null);
            addEntitySetMethodInfo.Invoke(containerMapping, new object[] { entitySetMapping });

            var entityMappingType = typeof(EdmProperty).Assembly.GetType("System.Data.Mapping.StorageEntityTypeMapping");
            var entityTypeMapping = Activator.CreateInstance(
                entityMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { entitySetMapping }, null);

            var addTypeMappingSetMethodInfo = entitySetMappingType.BaseType.GetMethod("AddTypeMapping", BindingFlags.NonPublic | BindingFlags.Instance);
            addTypeMappingSetMethodInfo.Invoke(entitySetMapping, new object[] { entityTypeMapping });
           
            var addTypeMethodInfo = entityMappingType.GetMethod("AddType", BindingFlags.NonPublic | BindingFlags.Instance);
            addTypeMethodInfo.Invoke(entityTypeMapping, new object[] { mapFrom.ElementType });

            var fragmentMappingType = typeof(NavigationProperty).Assembly.GetType("System.Data.Mapping.StorageMappingFragment");
            var mappingFragment = Activator.CreateInstance(
                fragmentMappingType,
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { mapTo, entityTypeMapping, false }, null);
            
            var addFragmentMethodInfo = entityMappingType.BaseType.GetMethod("AddFragment", BindingFlags.NonPublic | BindingFlags.Instance);
            addFragmentMethodInfo.Invoke(entityTypeMapping, new object[] { mappingFragment });

            this.CreateAndAddStorageScalarMapping(mapFrom.ElementType.Properties.Single(), mapTo.ElementType.Properties.Single());
        }

        /// <summary>
        /// Order matters: the types and sets must exist before the O/C and C/S mappings that join
        /// them, and all of this before any property is added.
        /// </summary>
        private void RegisterDynamicObjectMapping()
        {
            this.dynamicClrType = CreateAndAddClrEntityType(typeof(DynamicEntityObjectStub));
            
            this.dynamicCSpaceSet = CreateEntityTypeAndSet("dynamic", DataSpace.CSpace);
            this.dynamicSSpaceSet = CreateEntityTypeAndSet("dynamic", DataSpace.SSpace);

            CreateAndAddTypeMapping("dynamic", this.dynamicClrType, this.dynamicCSpaceSet);
            CreateAndAddStorageTypeMapping("dynamic", this.dynamicCSpaceSet, this.dynamicSSpaceSet);
        }

        public class DynamicValue
        {
        }
    }
}
