/*
 * Requests the GetPlans action with no extra URL parameters and turns the response's Record
 * children into one text list of plan ids, each optionally followed by a bracketed name. The list
 * is sent to the trace log, to a named variable, or to both, depending on the action's properties.
 */
using System;
using System.Xml;
using RentaRel.CustomActionApi.Interop;
namespace HelmActions
{
   public class GetPlanList : HelmBase
   {
		override protected string GetExtraURLParams(ICustomActionExecuteContext Context)
		{
			return "";
		}
	
		override protected string GetAction(ICustomActionExecuteContext Context)
		{
			return "GetPlans";
		}

		override protected Boolean ProcessHelmResponse(ICustomActionExecuteContext Context, XmlNode node)
		{
				Boolean OutputToLog=Context.Properties.get_PropertyAsBoolean("OutputToLog");
				string writeToVariable=Context.Properties.get_PropertyAsString("WriteToVariable");
				Boolean IncludePlanName=Context.Properties.get_PropertyAsBoolean("IncludePlanName");
				// When neither output is wanted, the records are not read at all, and true is
				// still returned.
				if ( (OutputToLog == true) || (writeToVariable != "") )
				{
				string planId="";
				XmlNodeList recordNodes = node.SelectNodes("Record");
				XmlNode nameNode;
				XmlNode planIdNode;
				foreach (XmlNode recordNode in recordNodes)
				{
					nameNode=recordNode.SelectSingleNode("Name");
					planIdNode=recordNode.SelectSingleNode("PlanId");
					
					// A newline goes before every id except the first, so ids 7 and 9 give "7\n9"
					// with no trailing newline.
					if (planId!="")
					{
						planId+="\n";
					}
					planId+=planIdNode.FirstChild.Value;
					// The name follows its own record's id, so with names Basic and Pro the result
					// is "7 [Basic]\n9 [Pro]".
					if (IncludePlanName==true)
					{
						planId=planId+" ["+nameNode.FirstChild.Value+"]";
					}
				}
				if (OutputToLog == true)
				{
					Context.SendLogMessage(planId,StatusType.stTrace);
				}
				if (writeToVariable!="")
				{
					Context.SetVariable(writeToVariable,planId);
				}
				}

			return true;// finished
		}
   }
}
