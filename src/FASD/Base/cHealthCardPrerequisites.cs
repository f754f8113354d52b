using LORDALIX.Logging;

using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDALIX.FASD.Base
{
	/// <summary>
	/// Holds what a health-card state node makes available to nested nodes. The static Get methods
	/// merge these values along the chain of parent nodes.
	/// </summary>
	public class cHealthCardPrerequisites
	{

		/// <summary>
		/// Parent xml configuration node - usually the current health state = transition which owns this prerequisites
		/// </summary>
		public IXmlConfigNode ParentNode = null;

		/// <summary>
		/// Named parameters available for the owner - inherited from parents
		/// </summary>
		public Dictionary<string, cHealthCardNamedParameter> NamedParameters
		{
			// The getter is protected, so outside callers can only set this dictionary. They read
			// the merged result through GetNamedParameters.
			protected get; set;
		} = new Dictionary<string, cHealthCardNamedParameter>();

		/// <summary>
		/// Computations assigned to the owner - inherited from parents
		/// </summary>
		public Dictionary<string, cHealthCardComputationBase> Computations
		{
			get; set;
		} = new Dictionary<string, cHealthCardComputationBase>();

		/// <summary>
		/// Translations assigned to the owner - inherited from parents
		/// </summary>
		public Dictionary<string, ITranslatorObject> Translations
		{
			get; set;
		} = new Dictionary<string, ITranslatorObject>();

		/// <summary>
		/// Referencable states available for the owner - usually inherited from parent's transitions
		/// </summary>
		public Dictionary<string, cHealthCardStateBase> ReferencableStates
		{
			protected internal get; set;
		} = new Dictionary<string, cHealthCardStateBase>();

		public cHealthCardPrerequisites(IXmlConfigNode ParentNode)
		{
			this.ParentNode = ParentNode;
		}

		/// <summary>
		/// Resolves all computations from current and all parent nodes.
		/// </summary>
		/// <param name="CurrentStateNode"></param>
		/// <returns></returns>
		public static Dictionary<string, cHealthCardComputationBase> GetComputations(IXmlConfigNode CurrentStateNode)
		{
			Dictionary<string, cHealthCardComputationBase> dResult = new Dictionary<string, cHealthCardComputationBase>();

			try
			{
				if (CurrentStateNode == null) return dResult;

				// Recursion stops at a null parent. Nodes that are not IStateNode add nothing but
				// still pass on their ancestors' entries.
				dResult = GetComputations(CurrentStateNode.ParentNode);

				if (CurrentStateNode is IStateNode _CurrentState)
				{
					foreach (var c in _CurrentState.Prerequisites.Computations)
					{
						if (dResult.ContainsKey(c.Key)) continue;
						dResult.Add(c.Key, c.Value);
					}
					
				}
			}
			catch (Exception exc)
			{
				cLogManager.LogException(exc);
			}

			return dResult;
		}

		/// <summary>
		/// Resolves all referencable states from current and all parent nodes.
		/// </summary>
		/// <param name="CurrentStateNode"></param>
		/// <returns></returns>
		public static Dictionary<string, cHealthCardStateBase> GetReferencableStates(IXmlConfigNode CurrentStateNode)
		{
			Dictionary<string, cHealthCardStateBase> dResult = new Dictionary<string, cHealthCardStateBase>();

			try
			{
				if (CurrentStateNode == null) return dResult;

				dResult = GetReferencableStates(CurrentStateNode.ParentNode);

				if (CurrentStateNode is IStateNode _CurrentState)
				{
					foreach (var c in _CurrentState.Prerequisites.ReferencableStates)
					{
						if (dResult.ContainsKey(c.Key)) continue;
						dResult.Add(c.Key, c.Value);
					}				
				}
			}
			catch (Exception exc)
			{
				cLogManager.LogException(exc);
			}

			return dResult;
		}

		/// <summary>
		/// Resolves all named parameters from current and all parent nodes.
		/// </summary>
		/// <param name="CurrentStateNode"></param>
		/// <returns></returns>
		public static Dictionary<string, cHealthCardNamedParameter> GetNamedParameters(IXmlConfigNode CurrentStateNode)
		{
			Dictionary<string, cHealthCardNamedParameter> dResult = new Dictionary<string, cHealthCardNamedParameter>();

			try
			{
				if (CurrentStateNode == null) return dResult;

				// Nodes that are not IStateNode add nothing but still pass on their ancestors'
				// entries; the node's own entries win over its ancestors'.
				if (CurrentStateNode is IStateNode _CurrentState)
				{
					foreach (var c in _CurrentState.Prerequisites.NamedParameters)
					{
						if (dResult.ContainsKey(c.Key)) continue;
						dResult.Add(c.Key, c.Value);
					}
				}
				foreach (var c in GetNamedParameters(CurrentStateNode.ParentNode))
				{
					if (dResult.ContainsKey(c.Key)) continue;
					dResult.Add(c.Key, c.Value);
				}
			}
			catch (Exception exc)
			{
				cLogManager.LogException(exc);
			}

			return dResult;
		}
	}
}
