/*
 * Issues the SuspendAccount action with the IncludeChildren and UserAccountId parameters and logs
 * a normal-status confirmation once the response is processed. The two parameter strings are
 * joined in that order, with no separator added here.
 */
using System;
using System.Xml;
using RentaRel.CustomActionApi.Interop;
namespace HelmActions
{
   public class SuspendAccount : HelmBase
   {
		override protected string GetExtraURLParams(ICustomActionExecuteContext Context)
		{
			return String.Format("{0}{1}"
			,GetParamForURL("IncludeChildren",true,Context)
			,GetParamForURL("UserAccountId",true,Context)
			);
		}
	
		override protected string GetAction(ICustomActionExecuteContext Context)
		{
			return "SuspendAccount";
		}
		override protected Boolean ProcessHelmResponse(ICustomActionExecuteContext Context, XmlNode node)
		{
			Context.SendLogMessage("Account suspended.",StatusType.stNormal);
			return true; // finished
		}
    }
}
