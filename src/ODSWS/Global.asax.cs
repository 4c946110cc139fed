/*
 * Sets up state for the whole web application. Application_Start fills one static path, and two
 * static fields hold one storage object and one translator that every request and every
 * ServiceMain call share. Application_Start also points storage at a database file under that
 * path. The other event handlers do nothing.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;

namespace ODSWS
{
	public class Global : System.Web.HttpApplication
	{
		public static string m_strPath;
		public static DordaVio.Storage m_Storage = new DordaVio.Storage();
		public static ODSTransactionTranslator.Translator m_Translator = new ODSTransactionTranslator.Translator();
	
		private System.ComponentModel.IContainer components = null;

		public Global()
		{
			InitializeComponent();
		}	
		
		/// <summary>
		/// Runs once when the application starts. If Server.MapPath(null) returns C:\site, the
		/// storage name becomes C:\site\Storage\Storage.mdb.
		/// </summary>
		protected void Application_Start(Object sender, EventArgs e)
		{
			// Get path
			m_strPath = Server.MapPath(null);

			// Use it to set system wide path to storage
			string strStorage = m_strPath + "\\Storage\\Storage.mdb";

			// Set path to storage
			DordaVio.Storage.m_strStorageName = strStorage;
		}
 
		protected void Application_Stop(Object sender, EventArgs e)
		{

		}

		protected void Session_Start(Object sender, EventArgs e)
		{

		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_Error(Object sender, EventArgs e)
		{

		}

		protected void Session_End(Object sender, EventArgs e)
		{

		}

		protected void Application_End(Object sender, EventArgs e)
		{

		}
			
		#region Код, автоматически созданный конструктором Web-служб
		
		// Требуется для конструктора Web-служб
		private void InitializeComponent()
		{    
			components = new System.ComponentModel.Container();
		}
		
		#endregion
	}
}
