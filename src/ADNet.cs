/*
 * Wraps the native adfactry.dll library as a Component that can sit in a designer container. Each
 * public ADNet method forwards its arguments to the matching extern in ADFACTRYIMPORT and returns
 * the native int unchanged. Methods that read text back first allocate a StringBuilder, let the
 * native call fill it, then copy it into a ref string parameter. The nested enums name integer
 * codes that callers cast to int for parameters such as iKeyID. Every instance gets a sequential
 * InstanceID and joins a static live-instance count, which the constructor, Dispose and the
 * finalizer keep under one lock on typeof(ADNet).
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace CADNet
{
	/// <summary>
	/// Every wrapper method is an instance method but reads no instance field, so any instance
	/// gives the same result for the same arguments; per-instance state is only the ID and the
	/// disposed flag.
	/// </summary>
	public class ADNet : System.ComponentModel.Component
	{
		/// <summary>
		/// Next ID to hand out; it starts at 0 and only grows, so IDs are not reused within a
		/// process even after instances are disposed or finalized.
		/// </summary>
		private static int NextInstanceID = 0;
		public readonly int InstanceID;
		/// <summary>
		/// Live instances: raised once per constructor run, lowered by Dispose(true) or by the
		/// finalizer, and clamped at zero in the finalizer.
		/// </summary>
		private static long ClassInstanceCount = 0;
		private System.ComponentModel.Container components = null;
		private bool disposed = false;

		/// <summary>
		/// Chains to the parameterless constructor first, so the ID and count are set before the
		/// container takes the component; a null container fails in Add after that counting is
		/// done.
		/// </summary>
		public ADNet(System.ComponentModel.IContainer container) : this()
		{
			container.Add(this);
		}

		public ADNet() : base()
		{
			InitializeComponent();
			// The finalizer and Dispose take the same lock, so increments and decrements of the
			// shared counters never interleave, and two threads constructing at once get distinct
			// IDs.
			lock(typeof(ADNet))
			{
				InstanceID = NextInstanceID++;
				ClassInstanceCount += 1;
			}
		}

		/// <summary>
		/// Runs on the finalizer thread for every instance that was not disposed, whichever
		/// constructor made it.
		/// </summary>
		~ADNet()
		{
			lock(typeof(ADNet))
			{
				ClassInstanceCount -= 1;
				// The clamp keeps InstanceCount from going negative; if a count of 1 is lowered
				// twice, the second pass leaves 0 rather than -1.
				if(ClassInstanceCount <= 0)
				{
					ClassInstanceCount = 0;
				}
			}
		}

		/// <summary>
		/// Dispose suppresses the finalizer, so a disposed instance leaves the count here, once.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			lock(typeof(ADNet))
			{
				// Component's own finalizer calls Dispose(false) after ~ADNet has run; that call
				// skips this branch, so on the finalizer path only ~ADNet lowers the count.
				if(disposing && !disposed)
				{
					disposed = true;
					ClassInstanceCount -= 1;
				}
			}
			// Runs outside the lock; for disposing true, Component's Dispose removes the instance
			// from its site's container and raises Disposed.
			base.Dispose(disposing);
		}

		/// <summary>
		/// Reads the counter without taking the lock. Example: create three instances and dispose
		/// one, and this returns 2 until the others are disposed or finalized.
		/// </summary>
		public static long InstanceCount
		{
			get { return ClassInstanceCount; }
		}

		/// <summary>
		/// Values are implicit and run from 0 to 41 in declaration order, as the trailing comments
		/// show; inserting a member mid-list would shift every later value.
		/// </summary>
		[Description("Responses that Active Delivery returns")]
		public enum ADRESPONSE
		{
			ADFACTRY_NO_ERROR,			//  0
			ADFACTRY_NO_MEMORY,			//  1
			ADFACTRY_FILE_NOT_FOUND,	//  2
			ADFACTRY_READ_ERROR,		//  3
			ADFACTRY_WRITE_ERROR,		//  4
			ADFACTRY_NOT_PE_FILE,		//  5
			ADFACTRY_NOT_MZ_FILE,		//  6
			ADFACTRY_NO_SECTION,		//  7
			ADFACTRY_FAILED,			//  8
			ADFACTRY_ALREADY,			//  9
			ADFACTRY_SIGNED,			//  10
			ADFACTRY_ADJUST_ERROR,		//  11
			ADFACTRY_UNSUPPORTED_ERROR, //  12
			ADFACTRY_UNKNOWNTYPE_ERROR, //  13
			ADFACTRY_INVALIDPATH,		//  14
			ADFACTRY_SIGNNOEXE_ERROR,	//  15
			ADFACTRY_SIGNNODESC_ERROR,	//  16
			ADFACTRY_SIGNNOURL_ERROR,	//  17
			ADFACTRY_SIGNNOCERT_ERROR,	//  18
			ADFACTRY_SIGNNOPKEY_ERROR,	//  19
			ADFACTRY_TIMESTAMP_ERROR,	//  20
			ADFACTRY_SIGNING_ERROR,		//  21
			ADFACTRY_SIGNVERIFY_ERROR,	//  22
			ADFACTRY_NO_ITEMS,			//  23
			ADFACTRY_ADX_INVALID,		//  24
			ADFACTRY_KEY_NOT_PRESENT,	//  25
			ADFACTRY_MISSING_FE,		//  26
			ADFACTRY_MISSING_BE,		//  27
			ADFACTRY_MISSING_EMBEDS,	//  28
			ADFACTRY_MISSING_SCRIPT,	//	29
			ADFACTRY_TEMPZIP_ERROR,		//  30
			ADFACTRY_PFEVAL_ERROR,		//  31
			ADFACTRY_REGVAL_ERROR,		//  32
			ADFACTRY_ADMARKER_ERROR,	//  33
			ADFACTRY_NO_VERSIONINFO,	//  34
			ADFACTRY_ERROR_SVCREATE,	//  35
			ADFACTRY_ERROR_RMSEQ,		//  36
			ADFACTRY_BUSY,				//  37
			ADFACTRY_NOT_CACHED,		//  38
			ADFACTRY_ICONFILE_ERROR,	//  39
			ADFACTRY_ICON_MISMATCHED,	//  40
			ADFACTRY_CANCELLED	,		//  41
		};

		/// <summary>
		/// Members after an explicit value take the next integer, so ADK_ZIPFILENAME = 100 makes
		/// ADK_ICONFILENAME 103. Several names share a value (ADK_PKGTYPE, PROGMODIFIER_VAL and
		/// ADK_RESVFIRST are all 0), so Enum.ToString cannot tell them apart and a switch cannot
		/// list both as cases.
		/// </summary>
		[Description("Active Delivery Script Element Definitions")]
		public enum ADKEYDEF
		{
			//type: ADPKG
			ADK_PKGTYPE = 0,			//  0
			ADK_ZIPFILENAME = 100,		//  100
			ADK_EXEFILENAME,			//  101
			ADK_CUSTOMFENAME,			//  102
			ADK_ICONFILENAME,			//  103
			//type: ADUI
			ADK_UITYPE = 200,			//  200
			ADK_RELATIVEPATHVAL,		//  201
			ADK_ABSOLUTEPATHVAL,		//  202
			ADK_CUSTOMPATH,				//  203
			ADK_PROMPTFORCUSTOM,		//  204
			ADK_RMTARGET,				//  205
			ADK_RMFORCEREMOVABLE,		//  206
			ADK_RMFORCENONREMOVABLE,	//  207
			//type: ADOVWRT
			ADK_OVWRTALLOW = 300,		//  300
			ADK_OVWRTHOW,				//  301
			ADK_OVWRTRO,				//  302
			ADK_OVWRTVERCHK,			//  303
			//type: ADPWTYPE
			ADK_PWALLOW = 400,			//  400
			ADK_PWTYPE,					//  401
			ADK_PWDEFAULTVAL,			//  402
			ADK_PROTECTEMBEDS,			//  403
			//type: ADPROGRESS
			ADK_PROGBEFORE = 500,		//  500
			ADK_PROGOK,					//  501			
			ADK_PROGFAIL,				//  502
			/// <summary>
			/// ADK_PROGRESS restarts at 600, which leaves 503 to 599 unnamed after ADK_PROGFAIL
			/// (502).
			/// </summary>
			ADK_PROGRESS = 600,			//  600
			ADK_PROGRESSCANCEL,			//  601
			ADK_PROGRESSBKGND,			//  602
			//type: ADSIGN
			ADK_SIGN = 700,				//  700
			ADK_SIGNDESC ,				//  701
			ADK_SIGNURL ,				//  702
			ADK_SIGNCERTFILE,			//  703
			ADK_SIGNPRIVKEYFILE,		//  704
			ADK_SIGNTIMESTAMP,			//  705
			ADK_SIGNVERIFY,				//  706
			//type: ADLOG
			ADK_CREATELOG = 800,		//  800
			ADK_CREATELOGVAL,			//  801
			ADK_USECUSTOM,				//  802
			ADK_USECUSTOMVAL,			//  803
			ADK_REGSELECTEDITEMS,		//  804
			//type: ADMAINBTNS
			ADK_OKBTN = 900,			//  900
			ADK_CANCELBTN,				//  901
			ADK_IGNOREBTN,				//  902
			ADK_YESBTN,					//  903
			ADK_NOBTN,					//  904
			ADK_BROWSEBTN,				//  905
			ADK_YTABTN,					//  906
			ADK_RETRYBTN,				//  907
			ADK_SELECTALLBTN,			//	908
			ADK_EXTRACTBTN,				//	909
			ADK_DONEBTN,				//  910
			ADK_NETWORKBTN,             //  911
			ADK_ABORTBTN,				//  912
			//type: ADSPLASH
			ADK_SPLASH = 1000,			// 1000
			ADK_SPLASHBMP,				// 1001
			ADK_SPLASHBMPPOS,			// 1002
			ADK_SPLASHTXT,				// 1003
			ADK_SPLASHTXTPOS,			// 1004
			ADK_SPLASHTXTFONT,			// 1005
			ADK_SPLASHTCOLOR,			// 1006
			ADK_SPLASHBCOLOR,			// 1007
			ADK_SPLASHBGBMP,			// 1008
			ADK_SPLASHBGBMP16,			// 1009
			ADK_SPLASHBGBMPFULL,		// 1010
			//type: OBJECT POSITION
			ADK_AUTOPREVIEW = 7900,		// 7900
			ADK_PREVIEWPOSX1,			// 7901
			ADK_PREVIEWPOSY1,			// 7902
			ADK_PREVIEWPOSX2,			// 7903
			ADK_PREVIEWPOSY2,			// 7904
			ADK_CUSTOMIZED,				// 7905
			ADK_CUSTOMIZEPOSX1,			// 7906
			ADK_CUSTOMIZEPOSY1,			// 7907
			ADK_CUSTOMIZEPOSX2,			// 7908
			ADK_CUSTOMIZEPOSY2,			// 7909
			ADK_LASTGOODPAGE,           // 7910
			ADK_BTNEDITPOSX1,           // 7911
			ADK_BTNEDITPOSY1,           // 7912
			ADK_BTNEDITPOSX2,           // 7913
			ADK_BTNEDITPOSY2,           // 7914
			ADK_UI1POSX1,               // 7915
			ADK_UI1POSY1,               // 7916
			ADK_UI1POSX2,               // 7917
			ADK_UI1POSY2,               // 7918
			ADK_BR1POSX1,               // 7919
			ADK_BR1POSY1,               // 7920
			ADK_BR1POSX2,               // 7921
			ADK_BR1POSY2,               // 7922
			//type: ADPROGRESS
			ADK_PROGBEFOREVALX = 8000,  // 8000
			ADK_PROGBEFOREOBJX = 8100,  // 8100
			ADK_PROGBEFOREOPTX = 8200,  // 8200
			ADK_PROGBEFORERETX = 8300,  // 8300
			ADK_PROGOKVALX= 8500,		// 8500
			ADK_PROGOKOBJX= 8600,		// 8600
			ADK_PROGOKOPTX= 8700,		// 8700
			ADK_PROGOKRETX= 8800,		// 8800
			ADK_PROGFAILVALX= 9000,		// 9000
			ADK_PROGFAILOBJX= 9100,		// 9100
			ADK_PROGFAILOPTX= 9200,		// 9200
			ADK_PROGFAILRETX= 9300,		// 9300
			PROGMODIFIER_VAL = 0,		//	0
			PROGMODIFIER_OBJ = 100,		//	100
			PROGMODIFIER_OPT = 200,	    //	200
			PROGMODIFIER_RET = 300,	    //	300
			//type: ADCUSTOMGROUPS
			ADK_CUSTOMGROUP = 9500,     // 9500
			ADK_GRP_SHORTCUTX = 9600,   // 9600
			//type: ADLIMITS
			ADK_BYTESTOFILLX = 9700,    // 9700
			ADK_SVFORCEREMOVABLE = 9800,	//	9800
			ADK_SVFORCENONREMOVABLE = 9801,	//	9801
			/// <summary>
			/// The 30000 gaps from ADK_REGVALX to ADK_PFEVALX and from ADK_PFEVALX to
			/// ADK_CUSTOMEVENTX equal ADLIMIT.MAX_REGVALUES and MAX_PFEVALUES, so a base plus 29999
			/// stays below the next base: 10000 + 29999 = 39999.
			/// </summary>
			ADK_REGVALX = 10000,			// 10000
			ADK_PFEVALX = 40000,			// 40000
			ADK_CUSTOMEVENTX = 70000,		// 70000
			/// <summary>
			/// The range 0 to 89999 covers every named key above, and 90000 to 99999 is set apart
			/// for user-defined keys.
			/// </summary>
			ADK_RESVFIRST = 0,
			ADK_RESVLAST = 89999,
			ADK_USERDEFFIRST = 90000,
			ADK_USERDEFLAST = 99999
		};

		/// <summary>
		/// The named modes take 0 to 5 by position, and -1 marks an unknown value, as in the enums
		/// that follow.
		/// </summary>
		public enum ADUI
		{
			ADUI_USER_SHELL,
			ADUI_AUTO_SAMEPATH,
			ADUI_AUTO_PROMPTPATH,
			ADUI_AUTO_RELATIVEPATH,
			ADUI_AUTO_ABSOLUTEPATH,
			ADUI_AUTO_PFE,
			ADUI_UNKNOWN = -1,
		};

		/// <summary>
		/// Values 0 to 3 are implicit; the custom kinds restart at 100, so 4 to 99 are unnamed.
		/// </summary>
		public enum ADPKGTYPE
		{
			ADPKGTYPE_SELFEX32,
			ADPKGTYPE_SELFEX16,
			ADPKGTYPE_SV32,
			ADPKGTYPE_SV16,
			ADPKGTYPE_SELFEXCUST16 = 100,
			ADPKGTYPE_SELFEXCUST32,
			ADPKGTYPE_UNKNOWN = -1
		};

		public enum ADOVWRT
		{
			ADOVWRT_ALWAYS,
			ADOVWRT_PROMPT,
			ADOVWRT_UNKNOWN = -1,
		};

		public enum ADPWTYPE
		{
			ADPWTYPE_SINGLE,
			ADPWTYPE_MULTIPLE,
			ADPWTYPE_DEFAULT,
			ADPWTYPE_UNKNOWN = -1,
		};

		public enum ADACT
		{
			ADACT_NONE,
			ADACT_EXIT,
			ADACT_CONTINUE,
			ADACT_HELPERMSG,
			ADACT_RUNPROG,
			ADACT_HELP,
			ADACT_RESTART,
		};

		public enum SPL
		{
			SPL_UL,
			SPL_UR,
			SPL_LL,
			SPL_LR,
			SPL_TC,
			SPL_BC,
			SPL_ULOFF,
			SPL_UROFF,
			SPL_LLOFF,
			SPL_LROFF,
			SPL_TCOFF,
			SPL_BCOFF,
			SPL_CENTER,
			SPL_TILE,
			SPL_SIZETOSCREEN
		};

		public enum RP
		{
			RP_ADXFILE,
			RP_TEMPDIR,
			RP_CUSTOMPATH,
			RP_EXEPATH
		};

		public enum ADTSS
		{
			ADTSS_NONE,
			ADTSS_VERISIGN,
			ADTSS_UNKNOWN = -1
		}; 

		/// <summary>
		/// SV_DEFBYTESTOFILL is an alias of SV_BYTESTOFILL1440, so both are 1457664, and SV_MINSIZE
		/// (65535) is the smallest value named here.
		/// </summary>
		public enum SV
		{
			SV_BYTESTOFILL360 = 362496,
			SV_BYTESTOFILL720 = 730112,
			SV_BYTESTOFILL1200= 1213952,
			SV_BYTESTOFILL1440= 1457664,
			SV_BYTESTOFILL2880= 2931712,
			SV_DEFBYTESTOFILL = SV_BYTESTOFILL1440,
			SV_MINSIZE = 65535
		};
		
		/// <summary>
		/// BL, ED and SD use disjoint bits (0x0001 to 0x0010, 0x0200 to 0x1000, 0x2000 to 0x8000),
		/// so one value from each can be OR-ed into a single int and split again by masking, for
		/// example BL_CENTERED | ED_READONLY = 0x0804.
		/// </summary>
		public enum BL
		{
			BL_LEFT	    = 0x0001,
			BL_RIGHT	= 0x0002,
			BL_CENTERED	= 0x0004,
			BL_BORDER	= 0x0008,
			BL_RESV		= 0x0010,
		};

		public enum ED
		{
			ED_SHOW = 0x1000,
			ED_READONLY = 0x0800,
			ED_PASSWORD = 0x0400,
			ED_RESV = 0x0200,
		};

		/// <summary>
		/// Single-bit flags combined with |, for example MB_OKBTN | MB_CANCELBTN = 0x0003;
		/// MB_BTNNONE is 0, so test a button with &amp; rather than by comparing against it.
		/// </summary>
		public enum MB
		{
			MB_BTNNONE		= 0x0000,
			MB_OKBTN		= 0x0001,
			MB_CANCELBTN	= 0x0002,
			MB_IGNOREBTN	= 0x0004,
			MB_YESBTN		= 0x0008,
			MB_NOBTN		= 0x0010,
			MB_YTABTN		= 0x0020,
			MB_BROWSEBTN	= 0x0040,
			MB_RETRYBTN		= 0x0080,
			MB_ABORTBTN		= 0x0100,
			MB_DONEBTN		= 0x0200,
		};

		public enum ADLIMIT
		{
			MAX_MEKEY_LABELS = 80,
			MAX_ADACT_USER_CODES = 100,
			MAX_EXEPROGS = 100,
			MAX_GRP_NAMES = 100,
			MAX_GRP_SHORTCUTS = 100,
			MAX_BTF_ELEMENTS = 100,
			MAX_REGVALUES = 30000,
			MAX_PFEVALUES = 30000,
			MAX_GROUPNAMELEN = 64,
			MAX_SHORTCUTLEN = 4096
		};

		public enum SD
		{
			SD_PROGRESS = 0x8000,
			SD_RESV1 = 0x4000,
			SD_RESV2 = 0x2000,
		};

		/// <summary>
		/// Keys sit MEKEY_SPACING (100) apart from 0 to 3600; MEKEY_FIRSTKEY and MEKEY_LASTKEY
		/// alias those ends, so MEKEY_HELPER (9000) lies outside that range. MEKEY_SPACING shares
		/// the value 100 with MEKEY_PROMPTOVERWRITE.
		/// </summary>
		public enum MEKEY
		{
			MEKEY_PROMPTPATH	 = 0,
			MEKEY_PROMPTOVERWRITE = 100,
			MEKEY_PROMPTOVERWRITERO = 200,
			MEKEY_PROMPTVERSION = 300,
			MEKEY_PROMPTPASSWORD  = 400,
			MEKEY_PROGRESS		 = 500,
			MEKEY_PROGRESS_CANCEL = 600,
			MEKEY_ERRPATH  		 = 700,
			MEKEY_ERROVERWRITE   = 800,
			MEKEY_ERROVERWRITERO   = 900,
			MEKEY_ERRPASSWORD    = 1000,
			MEKEY_ERRPROGRAM	 = 1100,
			MEKEY_ERRLOGFILE	 = 1200,
			MEKEY_ERRREGISTRY	 = 1300,
			MEKEY_ERRREGISTRY1    = 1400,
			MEKEY_ERREOF		 = 1500,
			MEKEY_ERRSTRUCT      = 1600,
			MEKEY_ERRMEMORY      = 1700,
			MEKEY_ERRCANCELLED	 = 1800,
			MEKEY_ERRFILE      = 1900,
			MEKEY_ERROPEN      = 2000,
			MEKEY_ERRCRC       = 2100,
			MEKEY_ERRDISKFULL  = 2200,
			MEKEY_WARNSKIPPED  = 2300,
			MEKEY_INFOSUCCESS  = 2400,
			MEKEY_FE_INTRO	   = 2500,
			MEKEY_FE_ERROR	   = 2600,
			MEKEY_UISHELL1	   = 2700,
			MEKEY_BROWSER1	   = 2800,
			MEKEY_GRP_PROMPT   = 2900,
			MEKEY_ERRGRP	   = 3000,
			MEKEY_INFO_RESTART = 3100,
			MEKEY_SVPROMPTFORDISK = 3200,
			MEKEY_SVWRONGDISK     = 3300,
			MEKEY_SVDISKNOTREADY  = 3400,
			MEKEY_RMPROMPTFORDISK = 3500,
			MEKEY_RMDISKNOTREADY  = 3600,
			MEKEY_SPACING		 = 100,
			MEKEY_HELPER		 = 9000,
			MEKEY_FIRSTKEY  = MEKEY_PROMPTPATH,
			MEKEY_LASTKEY  = MEKEY_RMDISKNOTREADY,
		};

		/// <summary>
		/// Every modifier is below MEKEY_SPACING, so a key plus a modifier stays inside that key's
		/// block: MEKEY_PROMPTOVERWRITE 100 + MEMODIFIER_BODY 2 = 102, still below
		/// MEKEY_PROMPTOVERWRITERO 200. MEMODIFIER_LABELX 20 plus ADLIMIT.MAX_MEKEY_LABELS 80
		/// reaches exactly 100.
		/// </summary>
		public enum MEMODIFIER
		{
			MEMODIFIER_ACTION	= 0,
			MEMODIFIER_TITLE	= 1,
			MEMODIFIER_BODY		= 2,
			MEMODIFIER_PIC		= 10,
			MEMODIFIER_FLAGS	= 11,
			MEMODIFIER_LABELX	= 20,
		};

		public enum ME
		{
			ME_PROMPT = 0,
			ME_STATUS,
			ME_ERROR,
			ME_WARN,
			ME_INFO,
			ME_UISHELL1,
			ME_BROWSER1,
			ME_GRPPROMPT,
			ME_RESTART,
			ME_UNKNOWN = -1,
		};

		/// <summary>
		/// Implicit values run from 0 to ADRC_RESTART (15). Codes from ADRC_USER00 (100) upward are left
		/// for user values.
		/// </summary>
		public enum ADRC
		{
			ADRC_NOERROR, 
			ADRC_IDOK,		
			ADRC_IDCANCEL,	
			ADRC_IDABORT,	
			ADRC_IDRETRY,	
			ADRC_IDIGNORE,	
			ADRC_IDYES,		
			ADRC_IDNO,		
			ADRC_IDYESTOALL,
			ADRC_IDDONE,	
			ADRC_IDHELP,	
			ADRC_CLOSE,		
			ADRC_MEMERROR,
			ADRC_FILEERROR,
			ADRC_LOGICERROR,
			ADRC_RESTART,
			ADRC_USER00 = 100
		}

		/// <summary>
		/// Bit flags: MA_DISPLAY takes bit 0 and each MA_INHIBIT member the next bit, up to 0x0040.
		/// </summary>
		public enum MA
		{
			MA_DISPLAY		  = 0x0001,
			MA_INHIBITOK	  = 0x0002,
			MA_INHIBITCANCEL  = 0x0004,
			MA_INHIBITIGNORE  = 0x0008,
			MA_INHIBITYES	  = 0x0010,
			MA_INHIBITNO	  = 0x0020,
			MA_INHIBITYTA	  = 0x0040
		};

		public enum EXITCODE
		{
			EXITCODE_OK = 0,
			EXITCODE_CANCEL = 1,
			EXITCODE_MEMERROR = 2,
		};

		public enum HELPERMSG
		{
			HELPERMSG_CONTINUE = 0,
			HELPERMSG_EXIT = 1,
			HELPERMSG_RERUN = 2,
			HELPERMSG_RESERVED = 3,
		};


		/// <summary>
		/// The 65536 capacity is the only bound on this buffer, because no size goes to the native
		/// call; pszVersion is overwritten with whatever the builder holds whether or not ret
		/// reports success.
		/// </summary>
		public int GetADVersionInfo(string pszFileName, ref string pszVersion)
		{
			int ret;
			StringBuilder sb = new StringBuilder(65536);

			ret = ADFACTRYIMPORT.GetADVersionInfo(pszFileName, sb);
			pszVersion = sb.ToString();

			return ret;
		}
		
		public int CreateADScript(string pszADScript)
		{
			return (ADFACTRYIMPORT.CreateADScript(pszADScript));
		}

		public int DeleteADScript(string pszADScript)
		{
			return (ADFACTRYIMPORT.DeleteADScript(pszADScript));
		}

		public int GetADInt(string pszADScript, int iKeyID)
		{
			return(ADFACTRYIMPORT.GetADInt(pszADScript, iKeyID));
		}

		public int SetADInt(string pszADScript, int iKeyID, int iValue)
		{
			return(ADFACTRYIMPORT.SetADInt(pszADScript, iKeyID, iValue));
		}

		public int GetADString(string pszADScript, int iKeyID, int nSize, ref string pszReturn)
		{
			int ret;
			// One char more than nSize, and nSize itself goes to the native call: nSize 255 gives
			// capacity 256. An nSize below -1, or int.MaxValue wrapping on + 1, gives a negative
			// capacity, and StringBuilder throws ArgumentOutOfRangeException before the native
			// call.
			StringBuilder sb = new StringBuilder(nSize + 1);

			ret = ADFACTRYIMPORT.GetADString(pszADScript, iKeyID, nSize, sb);
			pszReturn = sb.ToString();

			return ret;
		}
	
		public int SetADString(string pszADScript, int iKeyID, string pszValue)
		{
			return (ADFACTRYIMPORT.SetADString(pszADScript, iKeyID, pszValue));
		}

		public int RemoveADKey(string pszADScript, int iKeyID)
		{
			return (ADFACTRYIMPORT.RemoveADKey(pszADScript, iKeyID));
        }

		public int RemoveADKeyList(string pszADScript, string pszDEF)
		{
			return (ADFACTRYIMPORT.RemoveADKeyList(pszADScript, pszDEF));
		}
		
		public int GetADStatus(string pszADScript, int iKeyID)
		{
			return (ADFACTRYIMPORT.GetADStatus(pszADScript, iKeyID));
		}

		public int CreateADPackage(string pszADScript, bool bVerifyOnly)
		{
			// The native parameter is an int, so true maps to 1 and false to 0.
			int iVerify = bVerifyOnly ? 1 : 0;
			return (ADFACTRYIMPORT.CreateADPackage(pszADScript, iVerify));
		}

		public int CreateADPackageEx(string pszADScript, bool bVerifyOnly, int iResv1, int iResv2, int nSize, ref string pszReturn)
		{
			int iVerify = bVerifyOnly ? 1 : 0;
			int ret;
			// Sized as in GetADString, with the same negative-capacity exception; iResv1 and
			// iResv2 pass through untouched, and pszReturn is replaced even when ret signals
			// failure.
			StringBuilder sb = new StringBuilder(nSize + 1);

			ret = ADFACTRYIMPORT.CreateADPackageEx(pszADScript, iVerify, iResv1, iResv2, nSize, sb);
			pszReturn = sb.ToString();

			return ret;
		}

		public int ZIPByString(string pszItems, bool bKeepPaths, string pszZIPFile)
		{
			// Converts bKeepPaths to 1 or 0 for the native int parameter; ZIPByFile below does the
			// same.
			int iKeepPath = bKeepPaths ? 1: 0;
			return (ADFACTRYIMPORT.ZIPByString(pszItems, iKeepPath, pszZIPFile));
		}

		public int ZIPByFile(string pszFile, bool bKeepPaths, string pszZIPFile)
		{
			int iKeepPath = bKeepPaths ? 1: 0;
			return (ADFACTRYIMPORT.ZIPByFile(pszFile, iKeepPath, pszZIPFile));
		}

		public int CopyElements(string pszADScriptSRC, string pszADScriptDST, string pszDEF)
		{
			// Source script first and destination second, in the extern's order.
			return (ADFACTRYIMPORT.CopyElements(pszADScriptSRC, pszADScriptDST, pszDEF));
		}

		public int MakeADDString(string pszADScript, int nSize, ref string pszADDString)
		{
			int ret;
			// Same nSize + 1 sizing as GetADString; pszADDString is replaced whatever ret holds.
			StringBuilder sb = new StringBuilder(nSize + 1);

			ret = ADFACTRYIMPORT.MakeADDString(pszADScript, nSize, sb);
			pszADDString = sb.ToString();

			return ret;
		}

		public int MakeADDFile(string pszADScript, string pszADD)
		{
			return (ADFACTRYIMPORT.MakeADDFile(pszADScript, pszADD));
		}

		public int CacheADScript(string pszADScript)
		{
			return (ADFACTRYIMPORT.CacheADScript(pszADScript));
		}

		public int UnCacheADScript(string pszADScript)
		{
			return (ADFACTRYIMPORT.UnCacheADScript(pszADScript));
		}

		/// <summary>
		/// Runs first in the constructor, before the ID and count are set.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
	}
}

/// <summary>
/// Declared internal and outside namespace CADNet, in the global namespace. With no CharSet given,
/// DllImport marshals each string as ANSI and each StringBuilder as a writable buffer copied back
/// after the call; adfactry.dll is loaded on the first call, which throws DllNotFoundException if
/// the library cannot be found.
/// </summary>
internal class ADFACTRYIMPORT
{
	/// <summary>
	/// Each EntryPoint repeats the export name, so renaming a C# method here leaves the native
	/// lookup unchanged.
	/// </summary>
	[DllImport("adfactry.dll", EntryPoint = "GetADVersionInfo")]
	public static extern int GetADVersionInfo(string pszFileName, StringBuilder pszVersion);

	[DllImport("adfactry.dll", EntryPoint = "CreateADScript")]
	public static extern int CreateADScript(string pszADScript);

	[DllImport("adfactry.dll", EntryPoint = "DeleteADScript")]
	public static extern int DeleteADScript(string pszADScript);

	[DllImport("adfactry.dll", EntryPoint = "GetADInt")]
	public static extern int GetADInt(string pszADScript, int iKeyID);

	[DllImport("adfactry.dll", EntryPoint = "SetADInt")]
	public static extern int SetADInt(string pszADScript, int iKeyID, int iValue);

	[DllImport("adfactry.dll", EntryPoint = "GetADString")]
	public static extern int GetADString(string pszADScript, int iKeyID, int nSize, StringBuilder pszReturn);

	[DllImport("adfactry.dll", EntryPoint = "SetADString")]
	public static extern int SetADString(string pszADScript, int iKeyID, string pszValue);

	[DllImport("adfactry.dll", EntryPoint = "RemoveADKey")]
	public static extern int RemoveADKey(string pszADScript, int iKeyID);

	[DllImport("adfactry.dll", EntryPoint = "RemoveADKeyList")]
	public static extern int RemoveADKeyList(string pszADScript, string pszDEF);

	[DllImport("adfactry.dll", EntryPoint = "GetADStatus")]
	public static extern int GetADStatus(string pszADScript, int iKeyID);

	[DllImport("adfactry.dll", EntryPoint = "CreateADPackage")]
	public static extern int CreateADPackage(string pszADScript, int bVerifyOnly);

	/// <summary>
	/// P/Invoke binds arguments by position, so this order must match the native export;
	/// ADNet.CreateADPackageEx passes nSize just before the buffer.
	/// </summary>
	[DllImport("adfactry.dll", EntryPoint = "CreateADPackageEx")]
	public static extern int CreateADPackageEx(string pszADScript, int bVerifyOnly, int iResv1, int iResv2, int nSize, StringBuilder pszReturn);

	[DllImport("adfactry.dll", EntryPoint = "ZIPByString")]
	public static extern int ZIPByString(string pszItems, int bKeepPaths, string pszZIPFile);

	[DllImport("adfactry.dll", EntryPoint = "ZIPByFile")]
	public static extern int ZIPByFile(string pszFile, int bKeepPaths, string pszZIPFile);

	[DllImport("adfactry.dll", EntryPoint = "CopyElements")]
	public static extern int CopyElements(string pszADScriptSRC, string pszADScriptDST, string pszDEF);

	[DllImport("adfactry.dll", EntryPoint = "MakeADDString")]
	public static extern int MakeADDString(string pszADScript, int nSize, StringBuilder pszADDString);

	[DllImport("adfactry.dll", EntryPoint = "MakeADDFile")]
	public static extern int MakeADDFile(string pszADScript, string pszADD);

	[DllImport("adfactry.dll", EntryPoint = "CacheADScript")]
	public static extern int CacheADScript(string pszADScript);

	[DllImport("adfactry.dll", EntryPoint = "UnCacheADScript")]
	public static extern int UnCacheADScript(string pszADScript);
}
