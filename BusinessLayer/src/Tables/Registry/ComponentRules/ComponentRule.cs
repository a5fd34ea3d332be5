namespace BusinessLayer.Tables.Registry.ComponentRules
{
	using System.Collections.Generic;
	using MSILayer.ColumnDataTypes;

	/// <summary>
	/// Chain of responsibility: the first applicable rule handles a record.
	/// </summary>
	internal abstract class ComponentRule
	{
		private ComponentRule _successor;

		/// <summary>
		/// Determines whether the rule applies to the given record.
		/// </summary>
		protected abstract bool IsApplicable(RegistryRecord record);

		/// <summary>
		/// Sets Component_ for a specific rule.
		/// </summary>
		protected abstract Identifier SetComponents(RegistryRecord record, out IEnumerable<RegistryRecord> siblingRecords);

		/// <summary>
		/// Sets Componen_ for a given record.
		/// </summary>
		public void SetComponent(RegistryRecord record)
		{
			if (this.IsApplicable(record))
			{
				IEnumerable<RegistryRecord> siblingRecords;
				var component = this.SetComponents(record, out siblingRecords);

				// The component and its sibling records are linked for x64 only when this rule
				// applies.
				X64ComponentRegistryHelper.SetX64Component(component, siblingRecords);
			}
			else if (_successor != null)
			{
				// A record no rule applies to falls off the end of the chain unchanged;
				// SetOrphanRegistryComponents then gives it the default component.
				_successor.SetComponent(record);
			}
		}

		/// <summary>
		/// Sets default x64 compontent for Registry records that are not applicable to any rules.
		/// </summary>
		public static void SetOrphanRegistryComponents()
		{
			X64ComponentRegistryHelper.SetDefaultRegistryComponents();
		}

		/// <summary>
		/// Creates a chain of responsibility by specifying a successor to this rule.
		/// </summary>
		public ComponentRule SetSuccessor(ComponentRule successor)
		{
			_successor = successor;
			// Returns the successor, not this rule, so calls can be chained to build the rule
			// chain in order.
			return _successor;
		}
	}
}
