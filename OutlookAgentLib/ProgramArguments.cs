using System;
using System.Diagnostics;
using System.Security;

namespace OutlookAgentLib
{
	/// <summary>
	/// Parse the command line arguments passed into the DUA
	/// </summary>
	public class ProgramArguments
	{
		public const string EventLogSourceName = "ProfileWizard-Outlook";

        private string _hPipe = String.Empty;
		private string _profilename = String.Empty;
		private string _username = String.Empty;
        private SecureString _pass = Security.ConvertToSecureString("");

        private string _useremail = String.Empty;
		private string _previoususeremail = String.Empty;
		private string _logfilepath = String.Empty;

		/// <summary>
		/// Stays true unless "-default false" is passed, so the profile becomes the default when
		/// the switch is omitted.
		/// </summary>
		private bool _bsetasdefault = true;
		private bool _migratesignatures = false;
		private bool _needpostprocessing = false;
		private bool _adal = false;

		/// <summary>
		/// Name of an existing/backup profile, Internal use only.
		/// </summary>
		private string _identity = String.Empty;


		private string _apiEndpoint = String.Empty;
		private string _aadAuthority = String.Empty;
		private string _exchangeEndpoint = String.Empty;
		private string _targetUserObjectId = String.Empty;
		private string _targetTenantId = String.Empty;
		private string _sourceuserobjectid = String.Empty;
		private string _organization = string.Empty;
		private bool _allProfiles = false;
		private bool _removesourceoutlookprofile = false;

		/// <summary>
		/// Used when no -workunit switch is given.
		/// </summary>
		private ConfigurationStages _workUnit = ConfigurationStages.OutlookProfile;

        public string ProfileName
		{
			get
			{
				return _profilename;
			}

			set
			{
				_profilename = value;
			}
		}

        /// <summary>
        /// Outlook Profile on the source side
        /// </summary>
        public string SourceProfileName { get; set; }

        public string UserName
		{
			get
			{
				return _username;
			}

			set
			{
				_username = value;
			}
		}

		public string Address
		{
			get
			{
				return _useremail;
			}

			set
			{
				_useremail = value;
			}
		}
		public string PreviousAddress
		{
			get
			{
				return _previoususeremail;
			}

			set
			{
				_previoususeremail = value;
			}
		}

		/// <summary>
		/// Auto-properties like this one stay null when their switch is absent. The fields above
		/// start as String.Empty instead.
		/// </summary>
		public string PreviousUserName { get; set; }

		public string LogFilePath
		{
			get
			{
				return _logfilepath;
			}

			set
			{
				_logfilepath = value;
			}
		}

		/// <summary>
		/// Info unless -loglevel is given.
		/// </summary>
		public TraceLevel LogLevel { get; set; } = TraceLevel.Info;
		
		public bool SetAsDefaultProfile
		{
			get
			{
                return _bsetasdefault;
			}
			set
			{
				_bsetasdefault = value;
			}
		}

		public string Identity
		{
			get
			{
				return _identity;
			}

			set
			{
				_identity = value;
			}
		}

		public string APIEndpoint
		{
			get
			{
				return _apiEndpoint;
			}
			set
			{
				_apiEndpoint = value;
			}
		}

		public bool MigrateSignatures
		{
			get
			{
				return _migratesignatures;
			}

			set
			{
				_migratesignatures = value;
			}
		}

		public string Organization
		{
			get { return _organization; }
			set { _organization = value; }
		}
		public bool NeedPostProcessing
		{
			get
			{
				return _needpostprocessing;
			}

			set
			{
				_needpostprocessing = value;
			}
		}

		public bool AllProfiles
		{
			get
			{
				return _allProfiles;
			}

			set
			{
				_allProfiles = value;
			}
		}

        public string AadAuthority
        {
            get
            {
                return _aadAuthority;
            }

            set
            {
                _aadAuthority = value;
            }
        }

        public string ExchangeEndpoint
        {
            get
            {
                return _exchangeEndpoint;
            }

            set
            {
                _exchangeEndpoint = value;
            }
        }

        public bool Adal
        {
            get { return _adal; }
            set { _adal = value; }
        }

		public string TargetUserObjectId
		{
			get
			{
				return _targetUserObjectId;
			}

			set
			{
				_targetUserObjectId = value;
			}
		}

		public string SourceTenantId { get; set; }
		
		public string TargetTenantId
		{
			get
			{
				return _targetTenantId;
			}

			set
			{
				_targetTenantId = value;
			}
		}
		
		public string SourceTenantName { get; set; }
		public string TargetTenantName { get; set; }
		/// <summary>
		/// how to move the Previous OneDrive local folder on the source computer to the new location
		/// </summary>
		public OneDriveLocalFolderLocation OneDriveLocalFolderLocation { get; set; }
		
		public string SourceUserObjectId
		{
			get
			{
				return _sourceuserobjectid;
			}

			set
			{
				_sourceuserobjectid = value;
			}
		}

		public bool UnlinkSourceOneDrive { get; set; }

		public bool RemoveSourceOutlookProfile
		{
			get
			{
				return _removesourceoutlookprofile;
			}
			
			set
			{
				_removesourceoutlookprofile = value;
			}
		}
		
		public ConfigurationStages WorkUnit
		{
			get
			{
				return _workUnit;
			}

			set
			{
				_workUnit = value;
			}
		}
		public string HPipe
		{
			get
			{
				return _hPipe;
			}

			set
			{
				_hPipe = value;
			}
		}

		public bool RebootAutostart { get; set; }

		/// <summary>
		/// Two argument sets are accepted: Identity with APIEndpoint, or ProfileName, UserName and
		/// Address together. This check ignores all other values.
		/// </summary>
		public bool IsValid()
		{
			if ((!String.IsNullOrEmpty(Identity)) && (!String.IsNullOrEmpty(APIEndpoint)))
				return true;

			if ((!String.IsNullOrEmpty(ProfileName)) && (!String.IsNullOrEmpty(UserName)) && (!String.IsNullOrEmpty(Address)))
				return true;

			return false;
		}

		/// <summary>
		/// The wizard path needs only the SMTP address; every other value may be empty.
		/// </summary>
		public bool IsValidForWizard()
		{
			if ((!String.IsNullOrEmpty(Address)))
				return true;

			return false;
		}

		/// <summary>
		/// Parse the command line
		/// </summary>
		/// <param name="args">
		/// Following command line switches are supported:
		/// o   -Profile      -  Name of the Outlook profile to parse the XML package to
		/// u   -User         - User name for the connection
		/// a   -Address      - User SMTP Address
		/// ll  -LogLevel     - Desired logging level
		/// l   -LogFile      - Trace output filename
		/// d   -Default      - Make this profile as default
		/// pa  -prevAddress  - Previous SMTP Address of the user
		/// ae  -APIEndpoint  - API endpoint
		/// i   -Identity     - Backup profile name
		/// ms  -signatures   - Migrate signatures
		/// pp  -postproc     - Need Post Processing
		/// aa  -aadauthority  - Base URL for AzureAD Authentication
		/// ee  -exchangeendpoint - Exchange server for modern mailbox configuration
		/// adal - Use ADAL even though MSAL is available
		/// tuid - -TargetUserObjectId      - User object ID of the target account
		/// ttid - -TargetTenantId			- Tenant ID of the target account
		/// stn  - -SourceTenantName        - Tenant name of the Source Tenant
		/// ttn  - -TargetTenantName        - Tenant name of the Target Tenant
		/// workunit - Stage of processing that needs to be executed
		/// 
		/// The minimum set of parameters it should contain is:
		/// -profile -user -address or -APIEndpoint -identity
		/// 
		/// </param>

		public static ProgramArguments ParseCommandLine(string[] args)
        {
            // Switches may appear in any order. A repeated switch overwrites the earlier value.
            ProgramArguments _args = new ProgramArguments();
            int curarg = 0;
            
			// Each case that takes a value consumes it with curarg++, so the index then points at
			// the next switch.
			while (curarg < args.Length)
            {
                // Case is ignored, and leading or trailing '-' and '/' are stripped, so
                // "-Profile", "/profile" and "--PROFILE" all match. A switch not listed below
                // advances by one only, so a value after it is read as a switch on the next pass.
                string currentArgument = args[curarg++].ToLower().Trim(new char[] { '-', '/' });

                switch(currentArgument)
                {
                    case "h":
						// If a value-taking switch comes last with no value after it,
						// IndexOutOfRangeException is thrown out of this method.
						_args.HPipe = args[curarg++].Trim();
						break;
                    case "profilename":
                    case "profile":
                    case "o":
                        _args.ProfileName = args[curarg++].Trim();
                        break;

                    case "username":
                    case "user":
                    case "u":
                        _args.UserName = args[curarg++].Trim();
						break;

                    case "address":
                    case "a":
                        _args.Address = args[curarg++].Trim();
                        break;

                    case "loglevel":
                    case "ll":
                        // Case-insensitive. Accepts a TraceLevel name such as "verbose", or a
                        // number; an unknown name throws ArgumentException.
                        _args.LogLevel = (TraceLevel) Enum.Parse(typeof(TraceLevel), args[curarg++].Trim(), true);
                        break;

                    case "logfile":
                    case "l":
                        _args.LogFilePath = args[curarg++].Trim();
                        break;

                    case "default":
                    case "d":
						// Convert.ToBoolean accepts only "true" or "false", in any case. "1" or
						// "yes" throws FormatException.
						_args.SetAsDefaultProfile = Convert.ToBoolean(args[curarg++].Trim());
						break;

					case "previousaddress":
                    case "pa":
                        _args.PreviousAddress = args[curarg++].Trim();
                        break;

                    case "apiendpoint":
                    case "ae":
                        _args.APIEndpoint = args[curarg++].Trim();
                        break;

                    case "identity":
                    case "i":
                        _args.Identity = args[curarg++].Trim();
                        break;

                    case "signatures":
                    case "ms":
						_args.MigrateSignatures = Convert.ToBoolean(args[curarg++].Trim());
						break;

                    case "postproc":
                    case "pp":
						_args.NeedPostProcessing = Convert.ToBoolean(args[curarg++].Trim());
						break;

                    case "aa":
                    case "aadauthority":
                        _args.AadAuthority = args[curarg++].Trim();
                        break;

                    case "ee":
                    case "exchangeendpoint":
                        _args.ExchangeEndpoint = args[curarg++].Trim();
                        break;

                    case "adal":
                        _args.Adal = Convert.ToBoolean(args[curarg++].Trim());
                        break;

                    case "tuid":
                    case "targetuserobjectid":
                        _args.TargetUserObjectId = args[curarg++].Trim();
                        break;

                    case "ttid":
                    case "targettenantid":
                        _args.TargetTenantId = args[curarg++].Trim();
                        break;


                    case "workunit":
                    case "wu":
                        // Takes the stage as a number, e.g. "-wu 2" sets stage 2. The cast does
                        // not check that the number names a ConfigurationStages member.
                        // Non-numeric text throws FormatException.
                        _args.WorkUnit = (ConfigurationStages)Convert.ToInt32(args[curarg++].Trim());
						break;

					// Flag only: it consumes no value, so the next argument is read as a switch.
					case "all":
						_args.AllProfiles = true;
						break;

					case "sourceuserobjectid":
					case "suid":
						_args.SourceUserObjectId = args[curarg++].Trim();
						break;
						
					case "stid":
					case "sourcetenantid":
						_args.SourceTenantId = args[curarg++].Trim();
						break;
						
					case "stn":
					case "sourcetenantname":
						_args.SourceTenantName = args[curarg++].Trim();
						break;

					case "ttn":
					case "targettenantname":
						_args.TargetTenantName = args[curarg++].Trim();
						break;

					case "unlinksourceonedrive":
						_args.UnlinkSourceOneDrive = Convert.ToBoolean(args[curarg++].Trim());
						break;

					case "onedrivelocalfolderlocation":
						// The value is consumed even when parsing fails. An unrecognised name
						// leaves the property at its default instead of throwing. This TryParse
						// overload is case-sensitive.
						if (Enum.TryParse(args[curarg++].Trim(), out OneDriveLocalFolderLocation oneDriveLocalFolderLocation))
						{
							_args.OneDriveLocalFolderLocation = oneDriveLocalFolderLocation;
						}
						break;

					case "previoususername":
						_args.PreviousUserName = args[curarg++].Trim();
						break;

                    // Flag only. ScheduleAutostart writes this switch into the Run entry.
                    case "autostart":
						_args.RebootAutostart = true;
						break;

					case "removesourceoutlookprofile":
						_args.RemoveSourceOutlookProfile = Convert.ToBoolean(args[curarg++].Trim());
						break;

					case "sourceprofilename":
						_args.SourceProfileName = args[curarg++].Trim();
						break;
				}
			}

			return _args;
		}
	}
}
