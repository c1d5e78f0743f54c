/*
 * Requests the GetPlanTemplates action with no extra URL parameters and joins each Record's
 * PlanTemplateId, and optionally its bracketed Name, into a newline-separated list. The list is
 * written to the trace log and/or the variable named by WriteToVariable, and is built only if one
 * of those outputs is requested.
 */
using System;
using System.Xml;
using RentaRel.CustomActionApi.Interop;
namespace HelmActions
{
   public class GetPlanTemplateList : HelmBase
   {
    	
	override protected string GetExtraURLParams(ICustomActionExecuteContext Context)
	{
		return "";
	}

	override protected string GetAction(ICustomActionExecuteContext Context)
	{
		return "GetPlanTemplates";
	}

	override protected Boolean ProcessHelmResponse(ICustomActionExecuteContext Context, XmlNode node)
	{
			Boolean OutputToLog=Context.Properties.get_PropertyAsBoolean("OutputToLog");
			string writeToVariable=Context.Properties.get_PropertyAsString("WriteToVariable");
			Boolean IncludePlanTemplateName=Context.Properties.get_PropertyAsBoolean("IncludePlanTemplateName");
			if ( (OutputToLog == true) || (writeToVariable != "") )
			{
			// Despite its name, this holds plan template ids.
			string planId="";
			XmlNodeList recordNodes = node.SelectNodes("Record");
			XmlNode nameNode;
			XmlNode planIdNode;
			foreach (XmlNode recordNode in recordNodes)
			{
				nameNode=recordNode.SelectSingleNode("Name");
				planIdNode=recordNode.SelectSingleNode("PlanTemplateId");
				// Ids are joined by newlines, with no separator before the first; templates 3 and
				// 5 named A and B give "3 [A]\n5 [B]" when names are included.
				if (planId!="")
				{
					planId+="\n";
				}
				planId+=planIdNode.FirstChild.Value;
				if (IncludePlanTemplateName==true)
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
