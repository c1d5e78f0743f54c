/*
 * Supplies the action name GetPlanTemplateByID and a PlanTemplateID URL parameter to the request
 * handling inherited from HelmGetInfoBase.
 */
using System;
using RentaRel.CustomActionApi.Interop;
namespace HelmActions
{
   public class GetPlanTemplate : HelmGetInfoBase
   {
		override protected string GetExtraURLParams(ICustomActionExecuteContext Context)
		{
			return String.Format("{0}"
			,GetParamForURL("PlanTemplateID",true,Context));
		}
		override protected string GetAction(ICustomActionExecuteContext Context)
		{
			return "GetPlanTemplateByID";
		}
   }
}
