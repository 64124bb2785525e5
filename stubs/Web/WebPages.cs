// Replacement of the maker's framework library (Elderel.Library2.Web), written for this project:
// the page base class the application's pages derive from, the host pages the .aspx files name,
// and the sign-in stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Xml;
using System.Xml.Xsl;
using Elderel.Library2.Config;
using Elderel.Library2.Data;
using Elderel.Library2.Exceptions;
using Npgsql;

namespace Elderel.Library2.Web
{
	/// <summary>Names a page class by its alias.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class WebPageAttribute : Attribute
	{
		public WebPageAttribute(string aliasName) { AliasName = aliasName; }
		public string AliasName { get; }
		public string Description { get; set; }
		public string Author { get; set; }
		public string CreateDate { get; set; }
	}

	/// <summary>A page that works on its Source data set, run by alias from WebXmlPage.aspx.</summary>
	public abstract class WebBaseXmlPage
	{
		protected WebBaseXmlPage(Page webPage) { WebPage = webPage; }

		public Page WebPage { get; }
		public bool SupportLogin { get; set; }
		public string SubFunctionKey { get; set; }
		public XmlDataSet Source { get; set; }
		protected HttpRequest Request { get { return HttpContext.Current.Request; } }
		protected HttpResponse Response { get { return HttpContext.Current.Response; } }

		protected virtual void InitializeData() { }
		protected virtual void SetData() { }
		protected virtual void ProcessPage() { SetData(); }

		/// <summary>Runs the page for user; false when it needs a signed-in user and there is none.</summary>
		public bool Run(UserInfo user)
		{
			InitializeData();
			if (SupportLogin && user == null) return false;
			if (Source != null)
			{
				Source.Info = user;
				if (!string.IsNullOrEmpty(SubFunctionKey) && Source.SupportFunction)
					Source.FunctionRight.CheckSubFunction(SubFunctionKey, Source.FunctionKey);
			}
			ProcessPage();
			return true;
		}
	}

	/// <summary>Finds data sets and pages by alias in the assemblies the site names (DataAssemblies) and those loaded.</summary>
	public static class Registry
	{
		private static readonly Dictionary<string, Type> fTypes = new Dictionary<string, Type>();

		private static Type Find(string alias, bool page)
		{
			lock (fTypes)
			{
				if (fTypes.Count == 0)
				{
					foreach (string name in ConfigSetting.DataAssemblies.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
						Assembly.Load(name.Trim());
					foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
					{
						Type[] types;
						try { types = assembly.GetTypes(); }
						catch (ReflectionTypeLoadException e) { types = e.Types; }
						foreach (Type type in types)
						{
							if (type == null || type.IsAbstract) continue;
							DataSetAttribute data = (DataSetAttribute)Attribute.GetCustomAttribute(type, typeof(DataSetAttribute), false);
							WebPageAttribute web = (WebPageAttribute)Attribute.GetCustomAttribute(type, typeof(WebPageAttribute), false);
							if (data != null) fTypes["D:" + data.AliasName] = type;
							if (web != null) fTypes["P:" + web.AliasName] = type;
						}
					}
				}
				if (alias != null && fTypes.TryGetValue((page ? "P:" : "D:") + alias, out Type found)) return found;
				throw new ErrorPageException { ErrorTitle = "数据错误", ErrorBody = "没有名为" + HttpUtility.HtmlEncode(alias) + "的" + (page ? "页面" : "数据源") };
			}
		}

		public static XmlDataSet CreateDataSet(string alias)
		{
			return (XmlDataSet)Activator.CreateInstance(Find(alias, false));
		}

		public static WebBaseXmlPage CreatePage(string alias, Page webPage)
		{
			return (WebBaseXmlPage)Activator.CreateInstance(Find(alias, true), webPage);
		}
	}

	/// <summary>The base of the host pages: signed-in user, rendering through the views, error page.</summary>
	public abstract class HostPage : Page
	{
		protected abstract void Handle();

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			Response.ContentType = "text/html";
			Response.Charset = "utf-8";
			try
			{
				Handle();
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				ErrorPageException error = ex as ErrorPageException ?? ex.InnerException as ErrorPageException
					?? new ErrorPageException { ErrorTitle = "系统错误", ErrorBody = HttpUtility.HtmlEncode(ex.Message) };
				Response.Clear();
				Response.Write("<html><head><meta charset=\"utf-8\"/><title>" + error.ErrorTitle + "</title></head><body><h2>" + error.ErrorTitle +
					"</h2><p class=\"error\">" + error.ErrorBody + "</p><p><a href=\"javascript:history.back()\">返回</a> | <a href=\"../index.html\">首页</a></p></body></html>");
			}
		}

		protected UserInfo SignedInUser
		{
			get { return Session["UserID"] == null ? null : new UserInfo((int)Session["UserID"], (int)Session["RoleID"]); }
		}

		protected void ToLogin()
		{
			Response.Redirect("Login.aspx?RetURL=" + HttpUtility.UrlEncode(Request.RawUrl), false);
		}

		/// <summary>The data set named by Source for the signed-in user; null after sending a visitor to sign in.</summary>
		protected XmlDataSet OpenSource()
		{
			XmlDataSet source = Registry.CreateDataSet(Request.QueryString["Source"]);
			if (SignedInUser == null)
			{
				ToLogin();
				return null;
			}
			source.Info = SignedInUser;
			source.SetPageInfo("SOURCE", Request.QueryString["Source"]);
			source.SetPageInfo("ID", Request.QueryString["ID"]);
			source.SetPageInfo("URL", Request.RawUrl);
			return source;
		}

		protected void Render(XmlDataSet source, PageStyle style)
		{
			string view = source.GetXslFile(style, true);
			if (string.IsNullOrEmpty(view))
				throw new ErrorPageException { ErrorTitle = "数据错误", ErrorBody = "此数据源没有该页面" };
			XslCompiledTransform transform = new XslCompiledTransform();
			transform.Load(Server.MapPath("~/Views/" + view));
			using (XmlReader reader = XmlReader.Create(new StringReader(source.GetXml())))
				transform.Transform(reader, null, Response.Output);
		}

		/// <summary>GET shows the form; POST saves it and returns to the data set's page, or shows the form with its errors.</summary>
		protected void Edit(PageStyle style)
		{
			XmlDataSet source = OpenSource();
			if (source == null) return;
			if (Request.HttpMethod != "POST")
				source.FillEdit(style, Request.QueryString["ID"]);
			else if (source.Post(style, Request.Form))
			{
				Response.Redirect(source.GetDefaultPage(style, true), false);
				return;
			}
			Render(source, style);
		}
	}

	public class WebListPage : HostPage
	{
		protected override void Handle()
		{
			XmlDataSet source = OpenSource();
			if (source == null) return;
			source.FillList(Request.QueryString);
			Render(source, PageStyle.List);
		}
	}

	public class WebInsertPage : HostPage
	{
		protected override void Handle() { Edit(PageStyle.Insert); }
	}

	public class WebUpdatePage : HostPage
	{
		protected override void Handle() { Edit(PageStyle.Update); }
	}

	public class WebDetailPage : HostPage
	{
		protected override void Handle()
		{
			XmlDataSet source = OpenSource();
			if (source == null) return;
			source.FillEdit(PageStyle.Detail, Request.QueryString["ID"]);
			Render(source, PageStyle.Detail);
		}
	}

	/// <summary>A look-up: SetData(Condition) of a SelectItemsBaseDataSet, written as XML.</summary>
	public class WebSelectPage : HostPage
	{
		protected override void Handle()
		{
			SelectItemsBaseDataSet source = (SelectItemsBaseDataSet)OpenSource();
			if (source == null) return;
			source.SetData(Request.QueryString["Condition"] ?? "");
			Response.ContentType = "text/xml";
			Response.Write(source.GetXml());
		}
	}

	/// <summary>Runs the WebBaseXmlPage named by Source.</summary>
	public class WebXmlPage : HostPage
	{
		protected override void Handle()
		{
			if (!Registry.CreatePage(Request.QueryString["Source"], this).Run(SignedInUser))
				ToLogin();
		}
	}

	/// <summary>
	/// Sign-in stand-in: no password service is rebuilt. It takes a user id found in UR_USERS and keeps
	/// the user and the user's organisation in the session.
	/// </summary>
	public class LoginPage : HostPage
	{
		protected override void Handle()
		{
			string message = "";
			if (Request.HttpMethod == "POST")
			{
				using (NpgsqlConnection conn = new NpgsqlConnection(ConfigSetting.ConnectionString))
				{
					object org = int.TryParse(Request.Form["UserID"], out int user)
						? Db.Scalar(conn, null, "SELECT USER_ORG_ID FROM UR_USERS WHERE USER_ID = @p0", user) : DBNull.Value;
					if (org != DBNull.Value)
					{
						Session["UserID"] = user;
						Session["RoleID"] = Convert.ToInt32(org);
						string back = Request.QueryString["RetURL"];
						Response.Redirect(back != null && back.StartsWith("/") && !back.StartsWith("//") ? back : "../index.html", false);
						return;
					}
					message = "<p class=\"error\">用户不存在</p>";
				}
			}
			Response.Write("<html><head><meta charset=\"utf-8\"/><title>登录</title></head><body><h2>登录</h2>" + message +
				"<form method=\"post\">用户编号 <input name=\"UserID\"/> <input type=\"submit\" value=\"登录\"/></form></body></html>");
		}
	}
}
