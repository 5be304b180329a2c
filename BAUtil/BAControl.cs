namespace BAUtil
{
	/// <summary>   
    /// This user control serves as a base for all ASCX control classes in Breeze Axis Manager.
	/// Among its other functions is notification of sesion expiration
	/// </summary> 
	public abstract class BAControl : System.Web.UI.UserControl
	{
		//Whether user session has expired.
		protected bool IsSessionExpired
		{
			get
			{
				string sKey = this.GetType().ToString();
				// A key keyed by the concrete type is set on first load; a postback that finds it
				// gone means the session was lost since then.
				if (IsPostBack)
					return Session[sKey] == null ;
				else
				{
					Session[sKey] = 1;
					return false;
				}
			}
		}
	}
}
