/*
 * Polls a status table of name/value rows and turns it into a status message, a status code and
 * new error entries for the module. UpdateUI drives the whole flow: GetStatusMessage reads the
 * table, the result goes to the module's status text and force-sync item, and SetTrayIconStatus
 * then repaints the tray icon. The last painted message and code are kept between calls so that
 * unchanged states are not repainted. The Progress code is the exception: each call alternates
 * between two icons.
 */
using System;

using Context.Interfaces.Data;
using Context.Interfaces.UI.CommandBars;

using MelreLin.Communication.UI;
using MelreLin.Communication.UI.Resources;

namespace MelreLin.Communication.UI.Controllers
{
	internal class TrayIconController
	{
		#region Constants

		// Data view
		private const string Message						= "Message";
		private const string StatusCode						= "StatusCode";
		/// <summary>
		/// Matched as a prefix, so every row whose name starts with this text counts as an error.
		/// </summary>
		private const string ErrorItem						= "ErrorItem";

		// Data Names
		private const string StatusTableName				= "Status";

		// Default values
		private const string DefaultStatusMessage			= "Setup synchronization.";

		// Data field indexes
		private const int NameFieldIndex					= 0;
		/// <summary>
		/// Column positions in each status row; the table needs at least both columns to be read.
		/// </summary>
		private const int ValueFieldIndex					= 1;

		#endregion

		#region Local Members
		// Support
		private Module module								= null;
		private IDataSource statusDataSource				= null;
		private IDataTable hubStatus						= null;
		private ModuleImages images							= null;

		// Controls
		private ICommandBarControl trayIcon					= null;

		// Variables
		private string message								= null;
		private string statusCode							= null;
		/// <summary>
		/// Toggles between 0 and 1 on each Progress repaint.
		/// </summary>
		private int progressIconPhase						= 0;
		#endregion

		#region Constructors
		public TrayIconController( Module module, ICommandBarControl trayIcon, IDataSource statusDataSource, ModuleImages images )
		{
			this.module				= module;
			this.trayIcon			= trayIcon;
			this.statusDataSource	= statusDataSource;
			this.hubStatus			= statusDataSource.GetTable( StatusTableName );
			this.images				= images;
		}
		#endregion

		#region Local Routines
		/// <summary>
		/// Paused overrides everything. The default message is returned when the table has fewer
		/// than two columns or any exception occurs. A later Message row overwrites an earlier one.
		/// </summary>
		internal string GetStatusMessage( out string statusCode )
		{
			// Stays "Init" unless the module is paused or a StatusCode row with a non-empty value
			// is found.
			statusCode			= "Init"; 

			if( module.Paused == true )
			{
				statusCode		= "Paused";
				return "Synchronization paused";
			}

			try
			{
				this.statusDataSource.Refresh();

				if( this.hubStatus.FieldCount < 2 )
				{
					return DefaultStatusMessage;
				}

				string statusMessage	= DefaultStatusMessage; 

				foreach( IDataRow row in this.hubStatus )
				{
					string name			= Convert.ToString( row[ NameFieldIndex ] ); 
					string val			= Convert.ToString( row[ ValueFieldIndex ] );

					// Rows with an empty name or value are skipped entirely.
					if( string.IsNullOrEmpty( name ) == false && string.IsNullOrEmpty( val ) == false )
					{
						if( string.Compare( name, Message ) == 0 )
						{
							statusMessage	= val;
						}else if( string.Compare( name, StatusCode ) == 0 )
						{
							statusCode		= val;
						}else if( name.StartsWith( ErrorItem ) )
						{
							this.AddError( val );
						}
					}
				}

				return statusMessage;
			}catch( Exception )
			{
				// do nothing, return default message
			}

			return DefaultStatusMessage;
		}

		/// <summary>
		/// Duplicates are matched case-insensitively and return before the control update. If the
		/// errors were already sent, the list is cleared first, so a new error starts a fresh
		/// batch.
		/// </summary>
		private void AddError( string error )
		{
			//First see if the error already exists in the Error Collection
			foreach( string item in module.Errors )
			{
				if( string.Compare( item, error, true ) == 0 )
				{
					return;
				}
			}

			// if the errors were already sent, empty the list
			if( module.ErrorsSent == true )
			{
				module.Errors.Clear();
				module.ErrorsSent = false;
			}

			// this error doesn't exist, add it.
			module.Errors.Add( error );

			// update errors
			module.UpdateErrorsControl();
		}

		private void SetTrayIconStatus( string message, string statusCode )
		{
			// Check to see if what we are going to paint is the same as what we previously painted.
			if( this.message == message )
			{
				// Progress is never skipped so the icon keeps alternating.
				if( this.statusCode == statusCode && statusCode != "Progress" )
				{
					return;
				}
			}

			if( this.message != message )
			{
				string caption		= message; 

				// Example: a 100-character message with a newline after 30 characters leaves about
				// 68 characters after that newline. That is not under 64, so the text after the
				// last newline is tried. If it is still 64 or more, it becomes 60 characters plus
				// "...", 63 in total.
				if( caption.Length >= 64 )
				{
					int index		= caption.IndexOf( Environment.NewLine );

					if( index > 0 && caption.Length - index - Environment.NewLine.Length < 64 )
					{
						caption		= caption.Substring( index + Environment.NewLine.Length ).Trim();
					}else
					{
						index		= caption.LastIndexOf( Environment.NewLine );

						if( index > 0 )
						{
							caption		= caption.Substring( index + Environment.NewLine.Length ).Trim();
						}
					}

					if( caption.Length >= 64 )
					{
						caption		= caption.Substring( 0, 60 ) + "...";
					}
				}

				this.trayIcon.Caption	= caption; 
			}

			if( statusCode == "Progress" )
			{
				switch( this.progressIconPhase )
				{
					case 0:
						this.trayIcon.Icon	= images.GetIcon( 2 ); 
						this.progressIconPhase = 1;
						break;
					case 1:
						this.trayIcon.Icon	= images.GetIcon( 8 );
						this.progressIconPhase = 0;
						break;
				}
			}else if( this.statusCode != statusCode )
			{
				// Leaving Progress resets the phase, so the next Progress run starts from the
				// first icon. Unknown codes leave the icon unchanged.
				this.progressIconPhase	= 0;

				switch( statusCode )
				{
					case "Init":
						this.trayIcon.Icon	= images.GetIcon( 0 ); 
						break;
					case "Complete":
						this.trayIcon.Icon	= images.GetIcon( 1 );
						break;
					case "Connected":
						this.trayIcon.Icon	= images.GetIcon( 3 );
						break;
					case "NotConnected":
						this.trayIcon.Icon	= images.GetIcon( 4 );
						break;
					case "Error":
						this.trayIcon.Icon	= images.GetIcon( 5 );
						break;
					case "Paused":
						this.trayIcon.Icon	= images.GetIcon( 9 );
						break;
				}
			}

			this.message			= message;
			this.statusCode			= statusCode; 
		}
		#endregion

		#region Public Routines
		internal void UpdateUI()
		{
			string statusCode;

			string statusMessage	= GetStatusMessage( out statusCode );

			module.SetStatusMessage( statusMessage );

			module.UpdateForceSyncItem( statusCode );

			SetTrayIconStatus( statusMessage, statusCode ); 
		}
		#endregion
	}
}
