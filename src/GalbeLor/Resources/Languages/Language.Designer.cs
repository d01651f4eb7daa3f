using App;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace GalbeLor.Resources.Languages
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Language
    {
        private static ResourceManager resourceManager;
        private static CultureInfo resourceCulture;

        internal Language()
        {
        }

        [EditorBrowsable( EditorBrowsableState.Advanced)]
        public static ResourceManager ResourceManager
        {
            get
            {
                if ( object.ReferenceEquals( resourceManager, null))
                {
                    resourceManager = new ResourceManager( "GalbeLor.Resources.Languages.Language", typeof( Language).Assembly);
                }
                return resourceManager;
            }
        }

        [EditorBrowsable( EditorBrowsableState.Advanced)]
        public static CultureInfo Culture
        {
            get => resourceCulture;
            set => resourceCulture = value;
        }

        public static string About => ResourceManager.GetString( StringTable.GetString138(), resourceCulture);

        public static string Action => ResourceManager.GetString( StringTable.GetString139(), resourceCulture);

        public static string ActivateFreeTrial => ResourceManager.GetString( StringTable.GetString140(), resourceCulture);

        public static string ActivateTrial => ResourceManager.GetString( StringTable.GetString141(), resourceCulture);

        public static string Address => ResourceManager.GetString( StringTable.GetString142(), resourceCulture);

        public static string Adjust => ResourceManager.GetString( StringTable.GetString143(), resourceCulture);

        public static string AdvancedDetection => ResourceManager.GetString( StringTable.GetString144(), resourceCulture);

        public static string AlreadyLicense => ResourceManager.GetString( StringTable.GetString145(), resourceCulture);

        public static string Auto => ResourceManager.GetString( StringTable.GetString146(), resourceCulture);

        public static string Back => ResourceManager.GetString( StringTable.GetString147(), resourceCulture);

        public static string Blur => ResourceManager.GetString( StringTable.GetString148(), resourceCulture);

        public static string BlurSettings => ResourceManager.GetString( StringTable.GetString149(), resourceCulture);

        public static string Body => ResourceManager.GetString( StringTable.GetString150(), resourceCulture);

        public static string Btn_Export => ResourceManager.GetString( StringTable.GetString151(), resourceCulture);

        public static string Btn_Next_Display => ResourceManager.GetString( StringTable.GetString152(), resourceCulture);

        public static string Btn_Previous_Display => ResourceManager.GetString( StringTable.GetString153(), resourceCulture);

        public static string Btn_Screen_Recorder => ResourceManager.GetString( StringTable.GetString154(), resourceCulture);

        public static string Btn_SelectCamera => ResourceManager.GetString( StringTable.GetString155(), resourceCulture);

        public static string Btn_SelectVideo => ResourceManager.GetString( StringTable.GetString156(), resourceCulture);

        public static string Btn_Upgrade => ResourceManager.GetString( StringTable.GetString157(), resourceCulture);

        public static string CheckBox_ImportAudio => ResourceManager.GetString( StringTable.GetString158(), resourceCulture);

        public static string CompanyName => ResourceManager.GetString( StringTable.GetString159(), resourceCulture);

        public static string ConfirmEmailAddress => ResourceManager.GetString( StringTable.GetString160(), resourceCulture);

        public static string ConfirmPassword => ResourceManager.GetString( StringTable.GetString161(), resourceCulture);

        public static string ConvertingVideo => ResourceManager.GetString( StringTable.GetString162(), resourceCulture);

        public static string CustomShapeBlur => ResourceManager.GetString( StringTable.GetString163(), resourceCulture);

        public static string DegreeOfBlur => ResourceManager.GetString( StringTable.GetString164(), resourceCulture);

        public static string Dynamic => ResourceManager.GetString( StringTable.GetString165(), resourceCulture);

        public static string EmailAddress => ResourceManager.GetString( StringTable.GetString166(), resourceCulture);

        public static string Enable => ResourceManager.GetString( StringTable.GetString167(), resourceCulture);

        public static string Erase => ResourceManager.GetString( StringTable.GetString168(), resourceCulture);

        public static string Error => ResourceManager.GetString( StringTable.GetString23(), resourceCulture);

        public static string ErrorAcceptTerms => ResourceManager.GetString( StringTable.GetString94(), resourceCulture);

        public static string ErrorAudio => ResourceManager.GetString( StringTable.GetString169(), resourceCulture);

        public static string ErrorCredentials => ResourceManager.GetString( StringTable.GetString68(), resourceCulture);

        public static string ErrorCredits => ResourceManager.GetString( StringTable.GetString53(), resourceCulture);

        public static string ErrorDeviceInactive => ResourceManager.GetString( StringTable.GetString51(), resourceCulture);

        public static string ErrorEmail => ResourceManager.GetString( StringTable.GetString92(), resourceCulture);

        public static string ErrorEmailExist => ResourceManager.GetString( StringTable.GetString67(), resourceCulture);

        public static string ErrorEmailMatch => ResourceManager.GetString( StringTable.GetString93(), resourceCulture);

        public static string ErrorExportingVideo => ResourceManager.GetString( StringTable.GetString63(), resourceCulture);

        public static string ErrorFirewall => ResourceManager.GetString( StringTable.GetString58(), resourceCulture);

        public static string ErrorFirewallRetry => ResourceManager.GetString( StringTable.GetString59(), resourceCulture);

        public static string ErrorIssueVideo => ResourceManager.GetString( StringTable.GetString170(), resourceCulture);

        public static string ErrorLicense => ResourceManager.GetString( StringTable.GetString29(), resourceCulture);

        public static string ErrorLicenseExpired => ResourceManager.GetString( StringTable.GetString61(), resourceCulture);

        public static string ErrorLoadingContinue => ResourceManager.GetString( StringTable.GetString171(), resourceCulture);

        public static string ErrorLoadingVideo => ResourceManager.GetString( StringTable.GetString172(), resourceCulture);

        public static string ErrorMissingFields => ResourceManager.GetString( StringTable.GetString90(), resourceCulture);

        public static string ErrorNoAccess => ResourceManager.GetString( StringTable.GetString60(), resourceCulture);

        public static string ErrorNoExport => ResourceManager.GetString( StringTable.GetString173(), resourceCulture);

        public static string ErrorNoExports => ResourceManager.GetString( StringTable.GetString54(), resourceCulture);

        public static string ErrorPackageExpired => ResourceManager.GetString( StringTable.GetString174(), resourceCulture);

        public static string ErrorPasswordLength => ResourceManager.GetString( StringTable.GetString175(), resourceCulture);

        public static string ErrorPasswordMatch => ResourceManager.GetString( StringTable.GetString176(), resourceCulture);

        public static string ErrorPastRecording => ResourceManager.GetString( StringTable.GetString177(), resourceCulture);

        public static string ErrorProductKeyInvalid => ResourceManager.GetString( StringTable.GetString52(), resourceCulture);

        public static string ErrorRegistration => ResourceManager.GetString( StringTable.GetString178(), resourceCulture);

        public static string ErrorResponse => ResourceManager.GetString( StringTable.GetString66(), resourceCulture);

        public static string ErrorSavingSettings => ResourceManager.GetString( StringTable.GetString179(), resourceCulture);

        public static string ErrorTrialExpired => ResourceManager.GetString( StringTable.GetString62(), resourceCulture);

        public static string ErrorUpdating => ResourceManager.GetString( StringTable.GetString64(), resourceCulture);

        public static string Export_UnProcess => ResourceManager.GetString( StringTable.GetString180(), resourceCulture);

        public static string Fast => ResourceManager.GetString( StringTable.GetString181(), resourceCulture);

        public static string FirstName => ResourceManager.GetString( StringTable.GetString182(), resourceCulture);

        public static string FrameRate_Default => ResourceManager.GetString( StringTable.GetString183(), resourceCulture);

        public static string FrameRate_Optimal => ResourceManager.GetString( StringTable.GetString184(), resourceCulture);

        public static string FrameRate_Standard => ResourceManager.GetString( StringTable.GetString185(), resourceCulture);

        public static string FullScreenBlur => ResourceManager.GetString( StringTable.GetString186(), resourceCulture);

        public static string Head => ResourceManager.GetString( StringTable.GetString187(), resourceCulture);

        public static string Help => ResourceManager.GetString( StringTable.GetString188(), resourceCulture);

        public static string Help_Center => ResourceManager.GetString( StringTable.GetString189(), resourceCulture);

        public static string Hotkeys => ResourceManager.GetString( StringTable.GetString190(), resourceCulture);

        public static string Import => ResourceManager.GetString( StringTable.GetString191(), resourceCulture);

        public static string InfoChangeLanuage => ResourceManager.GetString( StringTable.GetString192(), resourceCulture);

        public static string InfoClearBlur => ResourceManager.GetString( StringTable.GetString193(), resourceCulture);

        public static string InfoConnectingServer => ResourceManager.GetString( StringTable.GetString194(), resourceCulture);

        public static string InfoDownloading => ResourceManager.GetString( StringTable.GetString195(), resourceCulture);

        public static string InfoExporting => ResourceManager.GetString( StringTable.GetString196(), resourceCulture);

        public static string InfoImportingFile => ResourceManager.GetString( StringTable.GetString197(), resourceCulture);

        public static string InfoLoadingPreview => ResourceManager.GetString( StringTable.GetString198(), resourceCulture);

        public static string InfoMergingAudio => ResourceManager.GetString( StringTable.GetString199(), resourceCulture);

        public static string InfoNewUpdate => ResourceManager.GetString( StringTable.GetString56(), resourceCulture);

        public static string InfoNoUpdate => ResourceManager.GetString( StringTable.GetString65(), resourceCulture);

        public static string InfoPackageExpireDate => ResourceManager.GetString( StringTable.GetString200(), resourceCulture);

        public static string InfoPreviewing => ResourceManager.GetString( StringTable.GetString201(), resourceCulture);

        public static string InfoRemainingExports => ResourceManager.GetString( StringTable.GetString202(), resourceCulture);

        public static string InfoRemainingMinutes => ResourceManager.GetString( StringTable.GetString203(), resourceCulture);

        public static string Information => ResourceManager.GetString( StringTable.GetString55(), resourceCulture);

        public static string InfoSaveTrack => ResourceManager.GetString( StringTable.GetString204(), resourceCulture);

        public static string InfoSaveTrackContinue => ResourceManager.GetString( StringTable.GetString205(), resourceCulture);

        public static string InfoSavingFile => ResourceManager.GetString( StringTable.GetString206(), resourceCulture);

        public static string InfoTrialExpireDate => ResourceManager.GetString( StringTable.GetString207(), resourceCulture);

        public static string InfoTrialExport => ResourceManager.GetString( StringTable.GetString57(), resourceCulture);

        public static string InfoWait => ResourceManager.GetString( StringTable.GetString208(), resourceCulture);

        public static string InitializationContent => ResourceManager.GetString( StringTable.GetString209(), resourceCulture);

        public static string InverseTracks => ResourceManager.GetString( StringTable.GetString210(), resourceCulture);

        public static string LastName => ResourceManager.GetString( StringTable.GetString211(), resourceCulture);

        public static string License => ResourceManager.GetString( StringTable.GetString212(), resourceCulture);

        public static string LicenseKey => ResourceManager.GetString( StringTable.GetString213(), resourceCulture);

        public static string LicensePlate => ResourceManager.GetString( StringTable.GetString214(), resourceCulture);

        public static string LicenseUpdate => ResourceManager.GetString( StringTable.GetString215(), resourceCulture);

        public static string Manual => ResourceManager.GetString( StringTable.GetString216(), resourceCulture);

        public static string ManualTrackSize => ResourceManager.GetString( StringTable.GetString217(), resourceCulture);

        public static string Max => ResourceManager.GetString( StringTable.GetString218(), resourceCulture);

        public static string MenuCompression => ResourceManager.GetString( StringTable.GetString219(), resourceCulture);

        public static string MenuCustomAI => ResourceManager.GetString( StringTable.GetString220(), resourceCulture);

        public static string MenuExpiryDate => ResourceManager.GetString( StringTable.GetString221(), resourceCulture);

        public static string MenuExport => ResourceManager.GetString( StringTable.GetString222(), resourceCulture);

        public static string MenuFileType => ResourceManager.GetString( StringTable.GetString223(), resourceCulture);

        public static string MenuFrameRate => ResourceManager.GetString( StringTable.GetString224(), resourceCulture);

        public static string MenuLanguage => ResourceManager.GetString( StringTable.GetString225(), resourceCulture);

        public static string MenuNew => ResourceManager.GetString( StringTable.GetString226(), resourceCulture);

        public static string MenuResolution => ResourceManager.GetString( StringTable.GetString227(), resourceCulture);

        public static string MenuVersion => ResourceManager.GetString( StringTable.GetString228(), resourceCulture);

        public static string Min => ResourceManager.GetString( StringTable.GetString229(), resourceCulture);

        public static string NextFrame => ResourceManager.GetString( StringTable.GetString230(), resourceCulture);

        public static string OfflineLicenseKey => ResourceManager.GetString( StringTable.GetString231(), resourceCulture);

        public static string Password => ResourceManager.GetString( StringTable.GetString232(), resourceCulture);

        public static string PauseVideo => ResourceManager.GetString( StringTable.GetString233(), resourceCulture);

        public static string PhoneNumber => ResourceManager.GetString( StringTable.GetString234(), resourceCulture);

        public static string PlayVideo => ResourceManager.GetString( StringTable.GetString235(), resourceCulture);

        public static string PostCode => ResourceManager.GetString( StringTable.GetString236(), resourceCulture);

        public static string PreviousFrame => ResourceManager.GetString( StringTable.GetString237(), resourceCulture);

        public static string ProcessingVideo => ResourceManager.GetString( StringTable.GetString238(), resourceCulture);

        public static string ProductKey => ResourceManager.GetString( StringTable.GetString239(), resourceCulture);

        public static string ProxyAddress => ResourceManager.GetString( StringTable.GetString240(), resourceCulture);

        public static string ProxyPassword => ResourceManager.GetString( StringTable.GetString241(), resourceCulture);

        public static string ProxyPort => ResourceManager.GetString( StringTable.GetString242(), resourceCulture);

        public static string ProxySettings => ResourceManager.GetString( StringTable.GetString243(), resourceCulture);

        public static string ProxyUsername => ResourceManager.GetString( StringTable.GetString244(), resourceCulture);

        public static string Radius => ResourceManager.GetString( StringTable.GetString245(), resourceCulture);

        public static string Reset => ResourceManager.GetString( StringTable.GetString246(), resourceCulture);

        public static string Resolution_Original => ResourceManager.GetString( StringTable.GetString247(), resourceCulture);

        public static string Resolution_Recommended => ResourceManager.GetString( StringTable.GetString248(), resourceCulture);

        public static string Save => ResourceManager.GetString( StringTable.GetString249(), resourceCulture);

        public static string Settings => ResourceManager.GetString( StringTable.GetString250(), resourceCulture);

        public static string SizeOfBlur => ResourceManager.GetString( StringTable.GetString251(), resourceCulture);

        public static string Slow => ResourceManager.GetString( StringTable.GetString252(), resourceCulture);

        public static string Split => ResourceManager.GetString( StringTable.GetString253(), resourceCulture);

        public static string Terms => ResourceManager.GetString( StringTable.GetString254(), resourceCulture);

        public static string Track => ResourceManager.GetString( StringTable.GetString255(), resourceCulture);

        public static string TrackAdjustment => ResourceManager.GetString( StringTable.GetString256(), resourceCulture);

        public static string Tracks => ResourceManager.GetString( StringTable.GetString257(), resourceCulture);

        public static string TrackSpeed => ResourceManager.GetString( StringTable.GetString258(), resourceCulture);

        public static string TrimDragg => ResourceManager.GetString( StringTable.GetString259(), resourceCulture);

        public static string Undo => ResourceManager.GetString( StringTable.GetString260(), resourceCulture);

        public static string WithAIProcessing => ResourceManager.GetString( StringTable.GetString261(), resourceCulture);

        public static string WithAITracking => ResourceManager.GetString( StringTable.GetString262(), resourceCulture);
    }
}
