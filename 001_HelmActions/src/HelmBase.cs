using System;
using System.Net;
using System.Xml;
using RentaRel.CustomActionApi.Interop;
namespace HelmActions
{
   /// <summary>
   /// Sends one request to the Helm HTTP XML API and hands the answer to ProcessHelmResponse. The
   /// request is HelmURL?action=GetAction&amp;Username=..&amp;Password=.. followed by the step's
   /// extra parameters. The answer is a HelmResponse element that holds either the Record elements
   /// or an Error element with the API's error text.
   /// </summary>
   public abstract class HelmBase : ICustomAction
   {
		abstract protected string GetAction(ICustomActionExecuteContext Context);

		abstract protected string GetExtraURLParams(ICustomActionExecuteContext Context);

		/// <summary>
		/// Returns whether the step succeeded; node is the element holding the Record elements.
		/// </summary>
		abstract protected Boolean ProcessHelmResponse(ICustomActionExecuteContext Context, XmlNode node);

		/// <summary>
		/// Gives "&amp;name=value" for the step property name, the value URL-encoded; with expand
		/// set, the value is expanded as an expression first.
		/// </summary>
		protected string GetParamForURL(string name, Boolean expand, ICustomActionExecuteContext Context)
		{
			string value=Context.Properties.get_PropertyAsString(name);
			if (expand==true)
			{
				value=Context.ExpandExpression(value,false);
			}
			return "&"+name+"="+Uri.EscapeDataString(value);
		}

		public Boolean OnExecute(ICustomActionExecuteContext Context)
		{
			string url=Context.ExpandExpression(Context.Properties.get_PropertyAsString("HelmURL"),false)
				+"?action="+Uri.EscapeDataString(GetAction(Context))
				+GetParamForURL("Username",true,Context)
				+GetParamForURL("Password",true,Context)
				+GetExtraURLParams(Context);
			XmlDocument document=new XmlDocument();
			try
			{
				using (WebClient client=new WebClient())
				{
					document.LoadXml(client.DownloadString(url));
				}
			}
			catch (Exception e) when (e is WebException || e is UriFormatException)
			{
				Context.SendLogMessage("Helm request failed: "+e.Message,StatusType.stError);
				return false;
			}
			catch (XmlException e)
			{
				Context.SendLogMessage("Helm answer is not valid XML: "+e.Message,StatusType.stError);
				return false;
			}

			XmlNode errorNode=document.DocumentElement.SelectSingleNode("Error");
			if (errorNode!=null)
			{
				Context.SendLogMessage("Helm error: "+errorNode.InnerText,StatusType.stError);
				return false;
			}
			return ProcessHelmResponse(Context,document.DocumentElement);
		}

		public Boolean OnValidate(ICustomActionValidateContext Context)
		{
			Boolean valid=true;
			foreach (string name in new[] { "HelmURL", "Username" })
			{
				if (String.IsNullOrEmpty(Context.Properties.get_PropertyAsString(name)))
				{
					Context.SendValidationErrorMessage(name,"This property is required");
					valid=false;
				}
			}
			return valid;
		}

		public void AbortAction(ICustomActionExecuteContext Context)
		{
		}

		public Boolean SupportsAbort()
		{
			return false;
		}
   }
}
