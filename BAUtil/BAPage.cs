using System;
using System.Reflection;

namespace BAUtil
{
	/// <summary>
	/// This page serves as a base for all ASPX page classes in Breeze Axis Manager.
	/// Among its other functions:
	/// 1) Notification of sesion expiration
	/// 2) Saving and loading annotated fields to and from ViewState
	/// </summary> 
	public abstract class BAPage : System.Web.UI.Page
	{
		// Whether user session has expired
		protected bool IsSessionExpired
		{
			get
			{
				string sKey = this.GetType().ToString();
				if (IsPostBack)
					return Session[sKey] == null ;
				else
				{
					Session[sKey] = 1;
					return false;
				}
			}
		}

        #region View State related
        /// <summary>
		/// Saves all fields of this object marked with the VSStoredAttribute attribute, into this@s view state.
		/// To be used by a derived class in OnPreRender().
		/// </summary>
		protected virtual void vsSaveFields()
		{
			// GetType() is the derived page type, so its own fields are found, but private fields
			// declared on intermediate base classes are not returned.
			Type t = this.GetType();
			FieldInfo [] afi = t.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static);
			foreach (FieldInfo fi in afi)
				if ( fi.GetCustomAttributes(typeof(VSStoredAttribute), true).Length > 0 )
					ViewState[t.Name+"#"+fi.Name] = fi.GetValue(this) ;
		}

		/// <summary>
		/// Loads all fields of this object marked with the VSStoredAttribute attribute, from this's view state.
		/// To be used by a derived class in OnInit().
		/// </summary>
		protected virtual void vsLoadFields()
		{
			Type t = this.GetType();
			FieldInfo [] afi = t.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static);
			foreach (FieldInfo fi in afi)
				if ( fi.GetCustomAttributes(typeof(VSStoredAttribute), true).Length > 0 )
					fi.SetValue(this, ViewState[t.Name+"#"+fi.Name]) ;
		}

		/// <summary>
		/// Saves a specific marked field of this object, into this@s view state.
		/// To be used by a derived class in OnPreRender().
		/// The name of the field is specified explicitly.
		/// Field must be annotated with the corresponding attribute VSStoredAttribute.
		/// </summary>
		protected virtual void vsSaveField(string sFieldName)
		{
			FieldInfo fi = checkField(sFieldName);
			ViewState[this.GetType().Name+"#"+fi.Name] = fi.GetValue(this) ;
		}

		/// <summary>
		/// Loads a specific marked field of this view state object, from this@s view state.
		/// To be used by a derived class in OnInit().
		/// The name of the field is specified explicitly.
		/// Field must be annotated with the corresponding attribute VSStoredAttribute.
		/// </summary>
		protected virtual void vsLoadField(string sFieldName)
		{
			FieldInfo fi = checkField(sFieldName);
			fi.SetValue(this, ViewState[this.GetType().Name+"#"+fi.Name]) ;
		}

		/// <summary>
		/// Throws BAError when the field does not exist or lacks VSStoredAttribute, so only marked
		/// fields are ever stored by name.
		/// </summary>
		protected virtual FieldInfo checkField(string sFieldName)
		{
			Type t = this.GetType();
			FieldInfo fi = t.GetField(sFieldName, 
				BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static) ;
			if ( fi == null )
				throw new BAError("Field \""+sFieldName+"\" not found");
			if ( fi.GetCustomAttributes(typeof(VSStoredAttribute), true).Length == 0 )
				throw new BAError("Field \""+sFieldName+"\" is not ViewState-storable");
			return fi;
		}
		#endregion
    }

    /// <summary> Being annotated to a field specifies that this field can be 
    /// placed in the View State using BAPage.vsSaveFields() and BAPage.vsLoadFields(),
    /// also the fields can be saved/loaded individually. </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class VSStoredAttribute : Attribute {}
}
