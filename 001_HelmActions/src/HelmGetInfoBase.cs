using System;
using System.Xml;
using RentaRel.CustomActionApi.Interop;
namespace HelmActions
{
   /// <summary>
   /// Response handling for single-item actions: each field of the returned record becomes one
   /// "Field=Value" line, written to the log and/or the variable like the list actions.
   /// </summary>
   public abstract class HelmGetInfoBase : HelmBase
   {
		override protected Boolean ProcessHelmResponse(ICustomActionExecuteContext Context, XmlNode node)
		{
			Boolean OutputToLog=Context.Properties.get_PropertyAsBoolean("OutputToLog");
			string writeToVariable=Context.Properties.get_PropertyAsString("WriteToVariable");
			if ( (OutputToLog == true) || (writeToVariable != "") )
			{
				string info="";
				XmlNode recordNode=node.SelectSingleNode("Record");
				if (recordNode!=null)
				{
					foreach (XmlNode fieldNode in recordNode.ChildNodes)
					{
						if (info!="")
						{
							info+="\n";
						}
						info+=fieldNode.Name+"="+fieldNode.InnerText;
					}
				}
				if (OutputToLog == true)
				{
					Context.SendLogMessage(info,StatusType.stTrace);
				}
				if (writeToVariable!="")
				{
					Context.SetVariable(writeToVariable,info);
				}
			}
			return true;// finished
		}
   }
}
