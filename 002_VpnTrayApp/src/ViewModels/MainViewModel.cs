/*
 * Drives the tray client's main window by holding every bound field and label, turning user
 * commands into calls on the API client, the local agent and the session store, and folding their
 * replies back into state. Most flows set IsBusy, await the server or agent, then pass the reply
 * through ApplyKnownState, ApplyAnonymousState or ApplyRuntimeStatus, which set the account state,
 * the tunnel flags and the status text. Status text is stored with its localization key where it
 * has one, so a language change can translate it again. Changes to IsBusy, CurrentState, the
 * tunnel flags and the update state re-query the commands' CanExecute. InitializeAsync must run
 * first to load the language, the update state, the device id, the saved session and any pending
 * access request.
 */
using VpnTrayApp.Models;
using VpnTrayApp.Services;

namespace VpnTrayApp.ViewModels;

/// <summary>
/// Property setters go through SetProperty from BindableBase; setters that have dependent
/// properties test its bool result and raise those dependents only when it reports a change.
/// </summary>
public sealed class MainViewModel : BindableBase
{
    private readonly IApiClient _apiClient;
    private readonly IAgentClient _agentClient;
    private readonly ISessionStore _sessionStore;
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// These dependencies are optional: each use checks for null or, for the diagnostics folder,
    /// creates a fallback service, and without an installer launcher CanInstallUpdate stays false.
    /// </summary>
    private readonly IClientUpdateService? _clientUpdateService;
    private readonly IInstallerLaunchService? _installerLaunchService;
    private readonly Action? _requestExit;
    private readonly IDiagnosticsFolderService? _diagnosticsFolderService;
    private readonly IClientDiagnostics? _clientDiagnostics;
    private readonly IFailureDiagnosticsPublisher? _failureDiagnosticsPublisher;
    private string _activationKey = string.Empty;
    private string _promoCode = string.Empty;
    private string _promoContact = string.Empty;
    private string _accessRequestContact = string.Empty;
    /// <summary>
    /// Starts as phone; StoIdentifierLabel maps "plate" and "vin" to their own labels and every
    /// other value to the phone label.
    /// </summary>
    private string _stoIdentifierType = "phone";
    private string _stoIdentifier = string.Empty;
    private string _stoContactName = string.Empty;
    private string _displayName;
    /// <summary>
    /// Shows this machine's name until a server reply supplies a device name, and
    /// ApplyAnonymousState resets it to the machine name.
    /// </summary>
    private string _deviceName = Environment.MachineName;
    private string _accessStateLabel;
    private string _expiresAtLabel;
    private string _statusMessage;
    private string _updateBannerTitle = string.Empty;
    private string _updateBannerMessage = string.Empty;
    /// <summary>
    /// Holds this value only until InitializeAsync reads the localization service's current code.
    /// </summary>
    private string _selectedLanguageCode = "en";
    private bool _isActivated;
    private bool _isBusy;
    private bool _isConnecting;
    private bool _isConnected;
    private bool _isAgentRunning;
    private bool _isTunnelFailed;
    private bool _isUpdateBannerVisible;
    private bool _isStoVerificationOpen;
    private ClientUpdateState _currentUpdateState = ClientUpdateState.None();
    private ClientState _currentState;
    private ClientSession? _session;
    /// <summary>
    /// Holds the session that ResetActivationAsync cleared so ReturnToSavedActivationAsync can
    /// restore it; CompleteActivationAsync sets it to null once a new activation succeeds.
    /// </summary>
    private ClientSession? _sessionBeforeManualReset;
    private PendingAccessRequest? _pendingAccessRequest;
    /// <summary>
    /// Filled by InitializeAsync, and also with ??= by each flow that needs it, so a command run
    /// before initialization still gets an id from the session store.
    /// </summary>
    private string? _deviceId;
    /// <summary>
    /// The raw access state and expiry from the last server reply, kept so RefreshLocalizedText can
    /// rebuild the localized labels; ApplyAnonymousState sets both to null.
    /// </summary>
    private string? _currentAccessStateCode;
    private DateTime? _currentExpiresAtUtc;
    /// <summary>
    /// Key of the current status text, or null when the text was composed or came from elsewhere
    /// (agent error text, SetTransientMessage); a language change translates keyed text again and
    /// leaves the rest as it is.
    /// </summary>
    private string? _statusMessageKey;
    /// <summary>
    /// Manifest version the user dismissed; while it equals the ready version, the ready-to-install
    /// banner stays hidden.
    /// </summary>
    private string? _dismissedUpdateVersion;
    /// <summary>
    /// Set before the first await in InitializeAsync, so a second call made while the first is
    /// still running returns at once.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Last log folder reported by the agent; null until a runtime status arrives, and passed
    /// unchanged to the diagnostics folder service.
    /// </summary>
    private string? _diagnosticLogDirectory;
    /// <summary>
    /// Normalized tunnel state from the previous ApplyRuntimeStatus call; a tunnel diagnostic is
    /// written only when the new normalized value differs.
    /// </summary>
    private string? _lastTunnelState;

    /// <summary>
    /// Stores the dependencies, subscribes to language and update-state events, seeds labels in the
    /// language the localization service reports at construction time, and builds the commands with
    /// their CanExecute predicates.
    /// </summary>
    public MainViewModel(
        IApiClient apiClient,
        IAgentClient agentClient,
        ISessionStore sessionStore,
        ILocalizationService localizationService,
        IClientUpdateService? clientUpdateService = null,
        IInstallerLaunchService? installerLaunchService = null,
        Action? requestExit = null,
        IDiagnosticsFolderService? diagnosticsFolderService = null,
        IClientDiagnostics? clientDiagnostics = null,
        IFailureDiagnosticsPublisher? failureDiagnosticsPublisher = null,
        Func<string, Task>? openExternalUrl = null)
    {
        _apiClient = apiClient;
        _agentClient = agentClient;
        _sessionStore = sessionStore;
        _localizationService = localizationService;
        _clientUpdateService = clientUpdateService;
        _installerLaunchService = installerLaunchService;
        _requestExit = requestExit;
        _diagnosticsFolderService = diagnosticsFolderService;
        _clientDiagnostics = clientDiagnostics;
        _failureDiagnosticsPublisher = failureDiagnosticsPublisher;
        // The token provider is a lambda, so diagnostics read whichever session is current at each
        // call, and get null while the device is not activated.
        _clientDiagnostics?.Start(() => _session?.DeviceToken);
        _localizationService.LanguageChanged += OnLanguageChanged;

        if (_clientUpdateService is not null)
        {
            _clientUpdateService.StateChanged += OnClientUpdateStateChanged;
        }

        // These seeded labels are replaced by RefreshLocalizedText once InitializeAsync has loaded
        // the language.
        _displayName = L("display.notActivated");
        _accessStateLabel = L("state.pendingActivation");
        _expiresAtLabel = L("expires.notAvailable");
        _statusMessage = L("prompt.enterActivationKey");
        // The key is stored along with the text so a later language change translates this prompt
        // again.
        _statusMessageKey = "prompt.enterActivationKey";

        // Predicates read live properties but are re-queried only when UpdateCommandStates or a
        // targeted RaiseCanExecuteChanged runs, so a new condition must also be wired into those
        // calls.
        ActivateCommand = new AsyncCommand(ActivateAsync, () => !IsBusy);
        RedeemPromoCodeCommand = new AsyncCommand(RedeemPromoCodeAsync, () => !IsBusy && !IsActivated);
        RequestAccessCommand = new AsyncCommand(RequestAccessAsync, () => !IsBusy && !IsActivated);
        // HasPendingAccessRequest has no setter, so RequestAccessAsync and
        // ClearPendingAccessRequestOnlyAsync raise this command's CanExecuteChanged themselves.
        CheckAccessRequestCommand = new AsyncCommand(CheckAccessRequestAsync, () => !IsBusy && !IsActivated && HasPendingAccessRequest);
        RefreshCommand = new AsyncCommand(RefreshAsync, () => IsActivated && !IsBusy);
        ConnectCommand = new AsyncCommand(ConnectAsync, () => CanConnect);
        DisconnectCommand = new AsyncCommand(DisconnectAsync, () => CanDisconnect);
        ResetActivationCommand = new AsyncCommand(ResetActivationAsync, () => IsActivated && !IsBusy);
        // CanReturnToSavedActivation reads a field with no setter, so the reset, return and
        // activation paths raise this command explicitly.
        ReturnToSavedActivationCommand = new AsyncCommand(ReturnToSavedActivationAsync, () => CanReturnToSavedActivation && !IsBusy);
        InstallUpdateCommand = new AsyncCommand(InstallUpdateAsync, () => CanInstallUpdate);
        DismissUpdateCommand = new AsyncCommand(DismissUpdateAsync, () => CanDismissUpdate);
        // The diagnostics folder and language commands are built without a predicate, so IsBusy
        // does not gate them.
        OpenDiagnosticsFolderCommand = new AsyncCommand(OpenDiagnosticsFolderAsync);
        OpenStoVerificationCommand = new AsyncCommand(OpenStoVerificationAsync, () => !IsBusy);
        CloseStoVerificationCommand = new AsyncCommand(CloseStoVerificationAsync, () => !IsBusy);
        VerifyStoEntitlementCommand = new AsyncCommand(VerifyStoEntitlementAsync, () => !IsBusy);
        // Same instance as OpenStoVerificationCommand, so both bindings open the verification
        // panel and share one CanExecute state.
        OpenCyriNixCommand = OpenStoVerificationCommand;
        SelectRussianCommand = new AsyncCommand(() => SetSelectedLanguageAsync("ru"));
        SelectEnglishCommand = new AsyncCommand(() => SetSelectedLanguageAsync("en"));
    }

    public string ActivationKey
    {
        get => _activationKey;
        set => SetProperty(ref _activationKey, value);
    }

    public string PromoCode
    {
        get => _promoCode;
        set => SetProperty(ref _promoCode, value);
    }

    public string PromoContact
    {
        get => _promoContact;
        set => SetProperty(ref _promoContact, value);
    }

    public string AccessRequestContact
    {
        get => _accessRequestContact;
        set => SetProperty(ref _accessRequestContact, value);
    }

    public string StoIdentifierType
    {
        get => _stoIdentifierType;
        set
        {
            // The identifier label depends on the type, so it is raised only when the type
            // actually changed.
            if (SetProperty(ref _stoIdentifierType, value))
            {
                OnPropertyChanged(nameof(StoIdentifierLabel));
            }
        }
    }

    public string StoIdentifier
    {
        get => _stoIdentifier;
        set => SetProperty(ref _stoIdentifier, value);
    }

    public string StoContactName
    {
        get => _stoContactName;
        set => SetProperty(ref _stoContactName, value);
    }

    public string DisplayName
    {
        get => _displayName;
        private set => SetProperty(ref _displayName, value);
    }

    public string DeviceName
    {
        get => _deviceName;
        private set => SetProperty(ref _deviceName, value);
    }

    public string AccessStateLabel
    {
        get => _accessStateLabel;
        private set => SetProperty(ref _accessStateLabel, value);
    }

    public string ExpiresAtLabel
    {
        get => _expiresAtLabel;
        private set => SetProperty(ref _expiresAtLabel, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string UpdateBannerTitle
    {
        get => _updateBannerTitle;
        private set => SetProperty(ref _updateBannerTitle, value);
    }

    public string UpdateBannerMessage
    {
        get => _updateBannerMessage;
        private set => SetProperty(ref _updateBannerMessage, value);
    }

    public string SelectedLanguageCode
    {
        get => _selectedLanguageCode;
        private set
        {
            // The selection flags compare ignoring case, so a code such as "RU" still marks
            // Russian as selected.
            if (SetProperty(ref _selectedLanguageCode, value))
            {
                OnPropertyChanged(nameof(IsRussianSelected));
                OnPropertyChanged(nameof(IsEnglishSelected));
                UpdateLanguageCommandStates();
            }
        }
    }

    public bool IsRussianSelected => string.Equals(SelectedLanguageCode, "ru", StringComparison.OrdinalIgnoreCase);

    public bool IsEnglishSelected => string.Equals(SelectedLanguageCode, "en", StringComparison.OrdinalIgnoreCase);

    public string AppTitle => L("app.title");

    public string AppSubtitle => L("app.subtitle");

    public string ActivationTitle => L("activation.title");

    public string ActivationDescription => L("activation.description");

    public string ActivationKeyLabel => L("activation.keyLabel");

    public string ActivateButtonLabel => L("action.activate");

    public string PromoCodeTitle => L("promoCode.title");

    public string PromoCodeDescription => L("promoCode.description");

    public string PromoCodeLabel => L("promoCode.codeLabel");

    public string PromoContactLabel => L("promoCode.contactLabel");

    public string RedeemPromoCodeButtonLabel => L("action.redeemPromoCode");

    public string AccessRequestTitle => L("accessRequest.title");

    public string AccessRequestDescription => L("accessRequest.description");

    public string AccessRequestContactLabel => L("accessRequest.contactLabel");

    public string RequestAccessButtonLabel => L("action.requestAccess");

    public string CheckAccessRequestButtonLabel => L("action.checkAccessRequest");

    public string AccountLabel => L("status.account");

    public string DeviceLabel => L("status.device");

    public string AccessStateFieldLabel => L("status.accessState");

    public string ExpiresFieldLabel => L("status.expires");

    public string RefreshButtonLabel => L("action.refresh");

    /// <summary>
    /// Shows the reconnect label while the agent process runs, which is why IsAgentRunning's setter
    /// raises this property.
    /// </summary>
    public string ConnectButtonLabel => IsAgentRunning ? L("action.reconnect") : L("action.connect");

    public string DisconnectButtonLabel => L("action.disconnect");

    public string UseNewKeyButtonLabel => L("action.useNewKey");

    public string OpenDiagnosticsFolderButtonLabel => L("action.openDiagnosticsFolder");

    public string CyriNixPromoText => L("promo.cyriNixText");

    public string CyriNixLearnMoreLabel => L("promo.learnMore");

    public string StoVerificationTitle => L("stoVerification.title");

    public string StoVerificationDescription => L("stoVerification.description");

    public string StoIdentifierTypeLabel => L("stoVerification.identifierType");

    public string StoPhoneLabel => L("stoVerification.phone");

    public string StoPlateLabel => L("stoVerification.plate");

    public string StoVinLabel => L("stoVerification.vin");

    /// <summary>
    /// Matching is exact and case-sensitive, so "Plate" falls through to the phone label.
    /// </summary>
    public string StoIdentifierLabel => StoIdentifierType switch
    {
        "plate" => L("stoVerification.plateLabel"),
        "vin" => L("stoVerification.vinLabel"),
        _ => L("stoVerification.phoneLabel")
    };

    public string StoContactNameLabel => L("stoVerification.nameLabel");

    public string VerifyStoEntitlementButtonLabel => L("stoVerification.verifyAction");

    public string CloseStoVerificationButtonLabel => L("stoVerification.backAction");

    public string StoPrivacyNote => L("stoVerification.privacyNote");

    public string ReturnToSavedActivationButtonLabel => L("action.returnToSavedActivation");

    public string InstallUpdateButtonLabel => L("update.action.install");

    public string LaterUpdateButtonLabel => L("update.action.later");

    public string OpenMenuLabel => L("action.open");

    public string ExitMenuLabel => L("action.exit");

    /// <summary>
    /// Arm order sets precedence: Blocked, Expired and Error win over any tunnel flag, then
    /// connecting beats tunnel-failed, which beats connected, and only then does Active map to
    /// ready. Example: CurrentState Active with IsConnected true gives "connected", while Expired
    /// with IsConnected true still gives "expired", and PendingActivation while IsConnecting gives
    /// "connecting".
    /// </summary>
    public string VisualStateName => CurrentState switch
    {
        ClientState.Blocked => "blocked",
        ClientState.Expired => "expired",
        ClientState.Error => "error",
        _ when IsConnecting => "connecting",
        _ when IsTunnelFailed => "tunnel-failed",
        _ when IsConnected => "connected",
        ClientState.Active => "ready",
        _ => "inactive"
    };

    /// <summary>
    /// Derived from the visual state name, so blocked and expired share warning, error and
    /// tunnel-failed share danger, and the remaining name, inactive, gets muted.
    /// </summary>
    public string VisualAccentKey => VisualStateName switch
    {
        "connecting" => "info",
        "connected" => "success",
        "tunnel-failed" => "danger",
        "blocked" => "warning",
        "expired" => "warning",
        "error" => "danger",
        "ready" => "neutral",
        _ => "muted"
    };

    /// <summary>
    /// Uses the same name mapping as the accent; RaiseVisualStatePropertiesChanged raises these
    /// three properties together.
    /// </summary>
    public string StatusHeroText => VisualStateName switch
    {
        "connecting" => L("hero.connecting"),
        "connected" => L("hero.connected"),
        "tunnel-failed" => L("hero.tunnelFailed"),
        "blocked" => L("hero.blocked"),
        "expired" => L("hero.expired"),
        "error" => L("hero.error"),
        "ready" => L("hero.ready"),
        _ => L("hero.inactive")
    };

    public bool IsActivated
    {
        get => _isActivated;
        private set => SetProperty(ref _isActivated, value);
    }

    public bool IsStoVerificationOpen
    {
        get => _isStoVerificationOpen;
        private set => SetProperty(ref _isStoVerificationOpen, value);
    }

    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            if (SetProperty(ref _isConnecting, value))
            {
                RaiseVisualStatePropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Most command predicates read IsBusy, so a change re-queries them all; the flows set it
    /// before their first await and clear it in finally so the UI stays locked for the whole call.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                UpdateCommandStates();
            }
        }
    }

    /// <summary>
    /// A change here alters the visual state and the connect label, so both are raised along with
    /// the command states.
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (SetProperty(ref _isConnected, value))
            {
                UpdateCommandStates();
                OnPropertyChanged(nameof(ConnectButtonLabel));
                RaiseVisualStatePropertiesChanged();
            }
        }
    }

    public bool IsAgentRunning
    {
        get => _isAgentRunning;
        private set
        {
            if (SetProperty(ref _isAgentRunning, value))
            {
                UpdateCommandStates();
                OnPropertyChanged(nameof(ConnectButtonLabel));
            }
        }
    }

    public bool IsTunnelFailed
    {
        get => _isTunnelFailed;
        private set
        {
            if (SetProperty(ref _isTunnelFailed, value))
            {
                RaiseVisualStatePropertiesChanged();
            }
        }
    }

    public ClientState CurrentState
    {
        get => _currentState;
        private set
        {
            if (SetProperty(ref _currentState, value))
            {
                UpdateCommandStates();
                RaiseVisualStatePropertiesChanged();
            }
        }
    }

    /// <summary>
    /// Connecting needs an activated session whose server state is Active; Blocked, Expired, Error
    /// and PendingActivation all disable it.
    /// </summary>
    public bool CanConnect => IsActivated && CurrentState == ClientState.Active && !IsBusy;

    /// <summary>
    /// Follows the agent process rather than the tunnel, so disconnect stays enabled for a running
    /// agent whose tunnel failed.
    /// </summary>
    public bool CanDisconnect => IsAgentRunning && !IsBusy;

    public bool IsUpdateBannerVisible
    {
        get => _isUpdateBannerVisible;
        private set
        {
            if (SetProperty(ref _isUpdateBannerVisible, value))
            {
                UpdateCommandStates();
            }
        }
    }

    public bool IsUpdateReadyToInstall => _currentUpdateState.IsReadyToInstall;

    /// <summary>
    /// Needs a ready update state, an installer launcher and an idle view model.
    /// </summary>
    public bool CanInstallUpdate => IsUpdateReadyToInstall && _installerLaunchService is not null && !IsBusy;

    public bool CanDismissUpdate => IsUpdateBannerVisible && !IsBusy;

    public bool HasPendingAccessRequest => _pendingAccessRequest is not null;

    /// <summary>
    /// True only after a manual reset left an undo point while no activation is in place.
    /// </summary>
    public bool CanReturnToSavedActivation => !IsActivated && _sessionBeforeManualReset is not null;

    public AsyncCommand ActivateCommand { get; }

    public AsyncCommand RedeemPromoCodeCommand { get; }

    public AsyncCommand RequestAccessCommand { get; }

    public AsyncCommand CheckAccessRequestCommand { get; }

    public AsyncCommand RefreshCommand { get; }

    public AsyncCommand ConnectCommand { get; }

    public AsyncCommand DisconnectCommand { get; }

    public AsyncCommand ResetActivationCommand { get; }

    public AsyncCommand ReturnToSavedActivationCommand { get; }

    public AsyncCommand InstallUpdateCommand { get; }

    public AsyncCommand DismissUpdateCommand { get; }

    public AsyncCommand OpenDiagnosticsFolderCommand { get; }

    public AsyncCommand OpenCyriNixCommand { get; }

    public AsyncCommand OpenStoVerificationCommand { get; }

    public AsyncCommand CloseStoVerificationCommand { get; }

    public AsyncCommand VerifyStoEntitlementCommand { get; }

    public AsyncCommand SelectRussianCommand { get; }

    public AsyncCommand SelectEnglishCommand { get; }

    /// <summary>
    /// Runs once; later calls return immediately.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;

        RecordDiagnostic(
            "app",
            "info",
            "app_started",
            "VPN client application started.",
            new Dictionary<string, string?>
            {
                ["osVersion"] = Environment.OSVersion.VersionString,
                ["architecture"] = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()
            });

        // Language loads first so every label and status message set below is already translated.
        await _localizationService.InitializeAsync();
        SelectedLanguageCode = _localizationService.CurrentLanguageCode;
        RefreshLocalizedText();

        if (_clientUpdateService is not null)
        {
            await _clientUpdateService.InitializeAsync();
            // The banner is seeded from the service's stored state before the network check;
            // RunBackgroundUpdateCheckAsync is not awaited, and its result arrives through
            // StateChanged.
            ApplyUpdateState(_clientUpdateService.CurrentState);
            _ = RunBackgroundUpdateCheckAsync();
        }

        // Device id, session and pending request are read in this order; the pending request
        // matters only when there is no session.
        _deviceId = await _sessionStore.GetOrCreateDeviceIdAsync();
        _session = await _sessionStore.LoadSessionAsync();
        _pendingAccessRequest = await _sessionStore.LoadPendingAccessRequestAsync();

        // Without a session, a saved pending request picks the pending message over the key
        // prompt, and the agent is still queried so a tunnel that is already running shows in the
        // flags.
        if (_session is null)
        {
            ApplyAnonymousState(_pendingAccessRequest is null ? "prompt.enterActivationKey" : "message.accessRequestPending");
            await SyncAgentStatusAsync();
            return;
        }

        // A saved session is shown as activated at once; RefreshAsync then asks the server for the
        // real state, and a null reply there clears the session.
        DisplayName = _session.DisplayName;
        IsActivated = true;
        await RefreshAsync();
    }

    /// <summary>
    /// Creates a server-side access request for this device and saves its id, secret and expiry
    /// through the session store so CheckAccessRequestAsync can poll it later.
    /// </summary>
    public async Task RequestAccessAsync()
    {
        IsBusy = true;

        try
        {
            _deviceId ??= await _sessionStore.GetOrCreateDeviceIdAsync();

            // A blank contact is sent as null; otherwise it is trimmed.
            var response = await _apiClient.CreateAccessRequestAsync(
                _deviceId,
                Environment.MachineName,
                string.IsNullOrWhiteSpace(AccessRequestContact) ? null : AccessRequestContact.Trim());

            _pendingAccessRequest = new PendingAccessRequest(
                response.RequestId,
                response.RequestSecret,
                response.ExpiresAtUtc);
            await _sessionStore.SavePendingAccessRequestAsync(_pendingAccessRequest);
            // HasPendingAccessRequest has no setter, so bindings and the check command are told
            // here.
            OnPropertyChanged(nameof(HasPendingAccessRequest));
            CheckAccessRequestCommand.RaiseCanExecuteChanged();
            SetLocalizedStatusMessage("message.accessRequestCreated");
        }
        catch (Exception ex)
        {
            // Any failure, from the id lookup, the request or saving, puts the client in Error and
            // shows the translated prefix followed by the exception message.
            CurrentState = ClientState.Error;
            SetDynamicStatusMessage("error.accessRequestFailedPrefix", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task CheckAccessRequestAsync()
    {
        // Reached when called directly without a saved request; no server call is made.
        if (_pendingAccessRequest is null)
        {
            SetLocalizedStatusMessage("message.noAccessRequest");
            return;
        }

        IsBusy = true;

        try
        {
            var response = await _apiClient.GetAccessRequestStatusAsync(
                _pendingAccessRequest.RequestId,
                _pendingAccessRequest.RequestSecret);
            // A null reply is handled like a rejection: the saved request is dropped and the
            // rejected message shown.
            if (response is null)
            {
                await ClearPendingAccessRequestAsync("error.accessRequestRejected");
                return;
            }

            // The status word is lower-cased before matching, so "Approved" and "approved" both
            // claim; an unlisted word leaves the request saved and shows the pending message.
            switch (response.Status.ToLowerInvariant())
            {
                case "approved":
                    await ClaimApprovedAccessRequestAsync();
                    break;

                case "rejected":
                case "expired":
                    await ClearPendingAccessRequestAsync("error.accessRequestRejected");
                    break;

                // A claimed request is dropped with the device-needs-activation message rather
                // than the rejection one.
                case "claimed":
                    await ClearPendingAccessRequestAsync("error.deviceNeedsActivation");
                    break;

                default:
                    SetLocalizedStatusMessage("message.accessRequestPending");
                    break;
            }
        }
        catch (Exception ex)
        {
            CurrentState = ClientState.Error;
            SetDynamicStatusMessage("error.accessRequestFailedPrefix", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(ActivationKey))
        {
            SetLocalizedStatusMessage("error.activationKeyRequired");
            return;
        }

        var normalizedKey = ActivationKey.Trim();

        // Checks run in order on the trimmed key: blank, GUID-shaped, then prefix. Example: "
        // VPN_abc " trims to "VPN_abc" and passes the case-insensitive prefix test, while any text
        // Guid.TryParse accepts is refused before the prefix is looked at.
        if (LooksLikeInternalUserId(normalizedKey))
        {
            SetLocalizedStatusMessage("error.internalUserId");
            return;
        }

        if (!normalizedKey.StartsWith("vpn_", StringComparison.OrdinalIgnoreCase))
        {
            SetLocalizedStatusMessage("error.activationKeyPrefix");
            return;
        }

        IsBusy = true;

        try
        {
            _deviceId ??= await _sessionStore.GetOrCreateDeviceIdAsync();

            var result = await _apiClient.ActivateAsync(normalizedKey, _deviceId, Environment.MachineName);

            // Success counts only with a response body; a Success without one falls to default and
            // is shown as a failed activation.
            switch (result.Status)
            {
                case ActivationStatus.Success when result.Response is not null:
                    await CompleteActivationAsync(result.Response);
                    // The key field is cleared only after CompleteActivationAsync has saved the
                    // new session.
                    ActivationKey = string.Empty;
                    SetLocalizedStatusMessage("message.activationComplete");
                    break;

                case ActivationStatus.Forbidden:
                    CurrentState = ClientState.Blocked;
                    SetLocalizedStatusMessage("error.keyBlockedOrExpired");
                    break;

                default:
                    CurrentState = ClientState.Error;
                    SetLocalizedStatusMessage("error.activationFailed");
                    break;
            }

            // Runs after every status outcome so the agent flags and the connect and disconnect
            // buttons match the agent whether or not activation worked.
            await SyncAgentStatusAsync();
        }
        catch (Exception ex)
        {
            CurrentState = ClientState.Error;
            SetDynamicStatusMessage("error.activationFailedPrefix", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Same flow as ActivateAsync but with no format checks on the code: the trimmed code and
    /// optional trimmed contact go to the server, and on success both fields are cleared.
    /// </summary>
    public async Task RedeemPromoCodeAsync()
    {
        if (string.IsNullOrWhiteSpace(PromoCode))
        {
            SetLocalizedStatusMessage("error.promoCodeRequired");
            return;
        }

        IsBusy = true;

        try
        {
            _deviceId ??= await _sessionStore.GetOrCreateDeviceIdAsync();

            var result = await _apiClient.RedeemPromoCodeAsync(
                PromoCode.Trim(),
                _deviceId,
                Environment.MachineName,
                string.IsNullOrWhiteSpace(PromoContact) ? null : PromoContact.Trim());

            switch (result.Status)
            {
                case ActivationStatus.Success when result.Response is not null:
                    await CompleteActivationAsync(result.Response);
                    PromoCode = string.Empty;
                    PromoContact = string.Empty;
                    SetLocalizedStatusMessage("message.promoCodeActivated");
                    break;

                case ActivationStatus.Forbidden:
                    CurrentState = ClientState.Blocked;
                    SetLocalizedStatusMessage("error.keyBlockedOrExpired");
                    break;

                default:
                    CurrentState = ClientState.Error;
                    // Any non-success, non-forbidden result, including Success without a body, is
                    // shown as an invalid code.
                    SetLocalizedStatusMessage("error.promoCodeInvalid");
                    break;
            }

            await SyncAgentStatusAsync();
        }
        catch (Exception ex)
        {
            CurrentState = ClientState.Error;
            SetDynamicStatusMessage("error.promoCodeFailedPrefix", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task RefreshAsync()
    {
        // Without a session there is nothing to ask the server, so the anonymous state is applied
        // and the agent is not queried.
        if (_session is null)
        {
            ApplyAnonymousState("prompt.enterActivationKey");
            return;
        }

        IsBusy = true;

        try
        {
            // Agent status is read first because the tunnel-connected flag is sent along with the
            // server status request.
            var runtime = await _agentClient.GetStatusAsync();
            var response = await _apiClient.GetStatusAsync(_session.DeviceToken, runtime.IsTunnelConnected);

            // A null reply clears the stored session and returns the UI to the anonymous state
            // with the needs-activation message.
            if (response is null)
            {
                await ResetSessionAsync("error.deviceNeedsActivation");
                return;
            }

            // Server state goes first and sets the status text; ApplyRuntimeStatus then updates
            // only the tunnel flags and diagnostics, so it doesn't overwrite that text.
            ApplyKnownState(response.DisplayName, response.DeviceName, response.AccessState, response.ExpiresAtUtc);
            ApplyRuntimeStatus(runtime);
        }
        catch (Exception ex)
        {
            CurrentState = ClientState.Error;
            SetDynamicStatusMessage("error.statusRefreshFailedPrefix", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ConnectAsync()
    {
        // Repeats the CanConnect conditions because this public method can be called without going
        // through the command.
        if (IsBusy)
        {
            return;
        }

        if (_session is null)
        {
            SetLocalizedStatusMessage("message.activateRequired");
            return;
        }

        if (CurrentState != ClientState.Active)
        {
            SetLocalizedStatusMessage("error.onlyActiveAccounts");
            return;
        }

        IsBusy = true;
        // IsConnecting drives the connecting visual state for the whole attempt, independent of
        // the account state.
        IsConnecting = true;
        RecordDiagnostic(
            "app",
            "info",
            "connect_requested",
            "VPN connection requested.",
            new Dictionary<string, string?> { ["operation"] = "connect" });
        // failureStage is advanced just before each remote step, so the failure diagnostic names
        // the step that threw: agent_status, config_download or agent_connect.
        var failureStage = "agent_status";

        try
        {
            var currentRuntime = await _agentClient.GetStatusAsync();
            // Whether a tunnel is already up is passed to the config request.
            var alreadyConnected = currentRuntime.IsTunnelConnected;
            failureStage = "config_download";
            var configJson = await _apiClient.GetConfigAsync(_session.DeviceToken, alreadyConnected);

            // An empty config clears the saved session with the rejected-session message; the
            // method returns here, and finally still resets both flags.
            if (string.IsNullOrWhiteSpace(configJson))
            {
                await ResetSessionAsync("error.savedSessionRejected");
                return;
            }

            failureStage = "agent_connect";
            var runtime = await _agentClient.ConnectAsync(configJson);
            ApplyRuntimeStatus(runtime);

            // When the tunnel failed and a publisher exists, a diagnostic snapshot is fetched and
            // published; any error there is recorded and swallowed so it never becomes a connect
            // failure.
            if (runtime.IsTunnelFailed && _failureDiagnosticsPublisher is not null)
            {
                try
                {
                    var diagnosticSnapshot = await _agentClient.GetFailureDiagnosticsAsync();
                    if (diagnosticSnapshot is not null)
                    {
                        await _failureDiagnosticsPublisher.PublishAsync(diagnosticSnapshot);
                    }
                }
                catch
                {
                    RecordDiagnostic(
                        "agent",
                        "warning",
                        "diagnostic_snapshot_failed",
                        "The failure diagnostic snapshot could not be published.",
                        new Dictionary<string, string?> { ["source"] = "tray" });
                }
            }

            // Message priority: connected, then tunnel failed, then the agent's own error text,
            // then a generic did-not-start message.
            if (runtime.IsTunnelConnected)
            {
                SetLocalizedStatusMessage("message.connected");
            }
            else if (runtime.IsTunnelFailed)
            {
                SetLocalizedStatusMessage("error.tunnelNotWorking");
            }
            else if (!string.IsNullOrWhiteSpace(runtime.LastError))
            {
                // The agent's text has no key, so the key is cleared to stop a language change
                // from replacing it.
                ClearLocalizedStatusMessage();
                StatusMessage = runtime.LastError;
            }
            else
            {
                SetLocalizedStatusMessage("error.agentDidNotStart");
            }
        }
        catch (Exception ex)
        {
            // The agent is asked again after the failure; if this call throws as well, that
            // exception leaves the method once finally has run.
            var runtimeAfterFailure = await _agentClient.GetStatusAsync();

            // A tunnel that survived the failed reconnect keeps the account Active and is reported
            // as preserved instead of as an error.
            if (runtimeAfterFailure.IsTunnelConnected)
            {
                ApplyRuntimeStatus(runtimeAfterFailure);
                CurrentState = ClientState.Active;
                SetLocalizedStatusMessage("message.reconnectFailedTunnelPreserved");
                RecordDiagnostic(
                    "app",
                    "warning",
                    "reconnect_failed_tunnel_preserved",
                    "Reconnect failed while the existing VPN tunnel remained connected.",
                    new Dictionary<string, string?>
                    {
                        ["stage"] = failureStage,
                        ["reason"] = ex.GetType().Name,
                        ["tunnelPreserved"] = "true"
                    });
            }
            else
            {
                CurrentState = ClientState.Error;
                SetDynamicStatusMessage("error.connectFailedPrefix", ex.Message);
                RecordDiagnostic(
                    "app",
                    "error",
                    "connect_failed",
                    "VPN connection request failed.",
                    new Dictionary<string, string?>
                    {
                        ["stage"] = failureStage,
                        ["reason"] = ex.GetType().Name,
                        ["tunnelPreserved"] = "false"
                    });
            }
        }
        finally
        {
            // Both flags are cleared on every path, including the early return after a rejected
            // config.
            IsConnecting = false;
            IsBusy = false;
        }
    }

    public async Task DisconnectAsync()
    {
        IsBusy = true;
        RecordDiagnostic(
            "app",
            "info",
            "disconnect_requested",
            "VPN disconnection requested.",
            new Dictionary<string, string?> { ["operation"] = "disconnect" });

        try
        {
            var runtime = await _agentClient.DisconnectAsync();
            ApplyRuntimeStatus(runtime);

            // If the agent process still runs after the disconnect call the user is told so;
            // otherwise the message depends on whether the account is still Active.
            if (runtime.IsRunning)
            {
                SetLocalizedStatusMessage("message.stillRunning");
            }
            else
            {
                SetLocalizedStatusMessage(CurrentState == ClientState.Active
                    ? "message.ready"
                    : "message.disconnected");
            }
        }
        catch (Exception ex)
        {
            // A failed disconnect only changes the message and logs the exception type;
            // CurrentState is left as it was.
            SetDynamicStatusMessage("error.disconnectFailedPrefix", ex.Message);
            RecordDiagnostic(
                "app",
                "error",
                "disconnect_failed",
                "VPN disconnection request failed.",
                new Dictionary<string, string?> { ["reason"] = ex.GetType().Name });
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ResetActivationAsync()
    {
        IsBusy = true;

        try
        {
            // The session is remembered before anything else so ReturnToSavedActivationAsync can
            // undo this reset.
            _sessionBeforeManualReset = _session;

            // A running agent is disconnected before the session is dropped, and its returned
            // status updates the flags.
            if (IsAgentRunning)
            {
                ApplyRuntimeStatus(await _agentClient.DisconnectAsync());
            }

            await ResetSessionAsync("message.savedActivationCleared");
            // ResetSessionAsync raises this once while IsActivated may still be changing, so it is
            // raised again here after the reset has finished.
            OnPropertyChanged(nameof(CanReturnToSavedActivation));
            ReturnToSavedActivationCommand.RaiseCanExecuteChanged();
        }
        catch (Exception ex)
        {
            SetDynamicStatusMessage("error.activationResetFailedPrefix", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ReturnToSavedActivationAsync()
    {
        if (_sessionBeforeManualReset is null)
        {
            return;
        }

        IsBusy = true;

        try
        {
            // The remembered session is restored and saved again without a new activation;
            // RefreshAsync then checks it with the server and clears it again if the reply is
            // null.
            _session = _sessionBeforeManualReset;
            _sessionBeforeManualReset = null;
            await _sessionStore.SaveSessionAsync(_session);
            IsActivated = true;
            DisplayName = _session.DisplayName;
            // RefreshAsync clears IsBusy in its own finally, so the flag is already false before
            // this method's finally runs.
            await RefreshAsync();
        }
        finally
        {
            // There is no catch, so an exception from SaveSessionAsync leaves the method, but
            // finally still clears the flag and re-queries the return command.
            IsBusy = false;
            OnPropertyChanged(nameof(CanReturnToSavedActivation));
            ReturnToSavedActivationCommand.RaiseCanExecuteChanged();
        }
    }

    public async Task InstallUpdateAsync()
    {
        // Needs both a ready update state and a non-blank installer path.
        if (!_currentUpdateState.IsReadyToInstall || string.IsNullOrWhiteSpace(_currentUpdateState.PendingInstallerPath))
        {
            SetLocalizedStatusMessage("error.updateInstallUnavailable");
            return;
        }

        if (_installerLaunchService is null)
        {
            SetLocalizedStatusMessage("error.updateInstallLaunchFailed");
            return;
        }

        IsBusy = true;

        try
        {
            var launched = await _installerLaunchService.LaunchInstallerAsync(
                _currentUpdateState.PendingInstallerPath,
                CancellationToken.None);

            // A false result from the launcher shows the launch-failed message without detail and
            // leaves the app running.
            if (!launched)
            {
                SetLocalizedStatusMessage("error.updateInstallLaunchFailed");
                return;
            }

            SetLocalizedStatusMessage("message.updateInstallStarted");
            // Exit is requested only after a confirmed launch; without an exit callback the app
            // keeps running.
            _requestExit?.Invoke();
        }
        catch (Exception ex)
        {
            SetDynamicStatusMessage("error.updateInstallLaunchFailedPrefix", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public Task DismissUpdateAsync()
    {
        // Remembers the manifest version so ApplyUpdateState keeps the ready banner hidden for it;
        // a later ready state with a different version clears the dismissal and shows the banner
        // again.
        _dismissedUpdateVersion = _currentUpdateState.Manifest?.Version;
        IsUpdateBannerVisible = false;
        SetLocalizedStatusMessage("message.updateDismissed");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows text that has no localization key; the key is cleared so a language switch does not
    /// overwrite it.
    /// </summary>
    public void SetTransientMessage(string message)
    {
        ClearLocalizedStatusMessage();
        StatusMessage = message;
    }

    /// <summary>
    /// Reuses IsBusy so the busy-gated commands are disabled while an exit is pending.
    /// </summary>
    public void SetExitPending(bool pending)
    {
        IsBusy = pending;
    }

    public void SetSafeExitFailedMessage()
    {
        SetLocalizedStatusMessage("error.safeExitFailed");
    }

    public async Task SetSelectedLanguageAsync(string languageCode, CancellationToken cancellationToken = default)
    {
        // The code the service reports afterwards is used rather than the requested one; if the
        // service also raised LanguageChanged, the second assignment does nothing because
        // SetProperty sees no change.
        await _localizationService.SetLanguageAsync(languageCode, cancellationToken);
        SelectedLanguageCode = _localizationService.CurrentLanguageCode;
    }

    /// <summary>
    /// Clears the session in memory and in storage, drops any pending access request, shows the
    /// anonymous state with the given message, then syncs the agent flags;
    /// _sessionBeforeManualReset is left alone, so a manual reset can still be undone.
    /// </summary>
    private async Task ResetSessionAsync(string messageKey)
    {
        _session = null;
        await _sessionStore.ClearSessionAsync();
        await ClearPendingAccessRequestOnlyAsync(CancellationToken.None);
        ApplyAnonymousState(messageKey);
        OnPropertyChanged(nameof(CanReturnToSavedActivation));
        ReturnToSavedActivationCommand.RaiseCanExecuteChanged();
        await SyncAgentStatusAsync();
    }

    /// <summary>
    /// Called from CheckAccessRequestAsync after an approved status; exceptions are caught there,
    /// and IsBusy is already set.
    /// </summary>
    private async Task ClaimApprovedAccessRequestAsync()
    {
        if (_pendingAccessRequest is null)
        {
            return;
        }

        var result = await _apiClient.ClaimAccessRequestAsync(
            _pendingAccessRequest.RequestId,
            _pendingAccessRequest.RequestSecret);

        switch (result.Status)
        {
            // On success the pending request is removed without a message of its own, then the
            // completion message is shown.
            case ActivationStatus.Success when result.Response is not null:
                await CompleteActivationAsync(result.Response);
                await ClearPendingAccessRequestOnlyAsync(CancellationToken.None);
                SetLocalizedStatusMessage("message.activationComplete");
                break;

            // Pending keeps the saved request so the user can check again later.
            case ActivationStatus.Pending:
                SetLocalizedStatusMessage("message.accessRequestPending");
                break;

            case ActivationStatus.Forbidden:
                await ClearPendingAccessRequestAsync("error.keyBlockedOrExpired");
                break;

            default:
                await ClearPendingAccessRequestAsync("error.activationFailed");
                break;
        }
    }

    /// <summary>
    /// Removes the pending request and shows the given message in its place.
    /// </summary>
    private async Task ClearPendingAccessRequestAsync(string messageKey)
    {
        await ClearPendingAccessRequestOnlyAsync(CancellationToken.None);
        SetLocalizedStatusMessage(messageKey);
    }

    /// <summary>
    /// Clears memory before storage, then notifies bindings and the check command, since
    /// HasPendingAccessRequest has no setter to do it.
    /// </summary>
    private async Task ClearPendingAccessRequestOnlyAsync(CancellationToken cancellationToken)
    {
        _pendingAccessRequest = null;
        await _sessionStore.ClearPendingAccessRequestAsync(cancellationToken);
        OnPropertyChanged(nameof(HasPendingAccessRequest));
        CheckAccessRequestCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Nulls the cached state code and expiry so RefreshLocalizedText does not rebuild labels from
    /// a previous account.
    /// </summary>
    private void ApplyAnonymousState(string messageKey)
    {
        IsActivated = false;
        _currentAccessStateCode = null;
        _currentExpiresAtUtc = null;
        DisplayName = L("display.notActivated");
        DeviceName = Environment.MachineName;
        AccessStateLabel = L("state.pendingActivation");
        ExpiresAtLabel = L("expires.notAvailable");
        CurrentState = ClientState.PendingActivation;
        SetLocalizedStatusMessage(messageKey);
    }

    /// <summary>
    /// Shared by the key, promo, access-request and entitlement flows: builds and saves the session
    /// from the server's token and name, drops any undo point from a manual reset, and shows the
    /// server state with this machine's name as the device name.
    /// </summary>
    private async Task CompleteActivationAsync(ActivateResponse response)
    {
        _deviceId ??= await _sessionStore.GetOrCreateDeviceIdAsync();

        _session = new ClientSession(response.DeviceToken, _deviceId, response.DisplayName);
        _sessionBeforeManualReset = null;
        await _sessionStore.SaveSessionAsync(_session);

        ApplyKnownState(
            response.DisplayName,
            Environment.MachineName,
            response.AccessState,
            response.ExpiresAtUtc);
        OnPropertyChanged(nameof(CanReturnToSavedActivation));
        ReturnToSavedActivationCommand.RaiseCanExecuteChanged();
    }

    private void ApplyKnownState(string displayName, string deviceName, string accessState, DateTime expiresAtUtc)
    {
        IsActivated = true;
        _currentAccessStateCode = accessState;
        _currentExpiresAtUtc = expiresAtUtc;
        DisplayName = displayName;
        DeviceName = deviceName;
        AccessStateLabel = LocalizeAccessState(accessState);
        // Formatted as year-month-day hour:minute with a literal UTC suffix; ToUniversalTime
        // treats a value of unspecified kind as local time.
        ExpiresAtLabel = expiresAtUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'");

        // Access state is matched ignoring case; an unrecognized word maps to Error with the
        // unknown-state message, and its label shows the raw text. Example: "Suspended" gives
        // CurrentState Error and the label "Suspended".
        CurrentState = accessState.ToLowerInvariant() switch
        {
            "active" => ClientState.Active,
            "blocked" => ClientState.Blocked,
            "expired" => ClientState.Expired,
            _ => ClientState.Error
        };

        SetLocalizedStatusMessage(CurrentState switch
        {
            ClientState.Active => "message.ready",
            ClientState.Blocked => "message.blocked",
            ClientState.Expired => "message.expired",
            _ => "message.unknownState"
        });
    }

    /// <summary>
    /// Reads the agent and applies only runtime flags and diagnostics; account state and status
    /// text are untouched.
    /// </summary>
    private async Task SyncAgentStatusAsync(CancellationToken cancellationToken = default)
    {
        var runtime = await _agentClient.GetStatusAsync(cancellationToken);
        ApplyRuntimeStatus(runtime);
    }

    /// <summary>
    /// Runs synchronously; without an injected service a new DiagnosticsFolderService is made, and
    /// any exception becomes a status message instead of leaving the command.
    /// </summary>
    private Task OpenDiagnosticsFolderAsync()
    {
        try
        {
            var service = _diagnosticsFolderService ?? new DiagnosticsFolderService();
            service.Open(_diagnosticLogDirectory);
        }
        catch (Exception ex)
        {
            SetDynamicStatusMessage("error.openDiagnosticsFolderFailedPrefix", ex.Message);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only toggles the panel flag and prompt; no server call happens until
    /// VerifyStoEntitlementAsync.
    /// </summary>
    private Task OpenStoVerificationAsync()
    {
        IsStoVerificationOpen = true;
        SetLocalizedStatusMessage("stoVerification.prompt");
        return Task.CompletedTask;
    }

    private Task CloseStoVerificationAsync()
    {
        IsStoVerificationOpen = false;
        // The message goes back to ready when activated, otherwise to the activation key prompt.
        SetLocalizedStatusMessage(IsActivated ? "message.ready" : "prompt.enterActivationKey");
        return Task.CompletedTask;
    }

    public async Task VerifyStoEntitlementAsync()
    {
        if (string.IsNullOrWhiteSpace(StoIdentifier))
        {
            SetLocalizedStatusMessage("stoVerification.identifierRequired");
            return;
        }

        IsBusy = true;

        try
        {
            _deviceId ??= await _sessionStore.GetOrCreateDeviceIdAsync();

            // The type is sent as stored, the identifier and optional name trimmed; the current
            // device token goes along when a session exists, otherwise null.
            var result = await _apiClient.RedeemStoEntitlementAsync(
                StoIdentifierType,
                StoIdentifier.Trim(),
                _deviceId,
                Environment.MachineName,
                string.IsNullOrWhiteSpace(StoContactName) ? null : StoContactName.Trim(),
                _session?.DeviceToken);

            switch (result.Status)
            {
                case StoEntitlementStatus.Success when result.Response is not null:
                    // Entitlement fields are copied into an ActivateResponse so the shared
                    // CompleteActivationAsync path builds and saves the session.
                    await CompleteActivationAsync(new ActivateResponse(
                        result.Response.DeviceToken,
                        result.Response.DisplayName,
                        result.Response.AccessState,
                        result.Response.ExpiresAtUtc));
                    StoIdentifier = string.Empty;
                    StoContactName = string.Empty;
                    IsStoVerificationOpen = false;
                    // Kind sto_client, compared ignoring case, picks the granted message; every
                    // other kind gets the trial message.
                    SetLocalizedStatusMessage(
                        string.Equals(result.Response.EntitlementKind, "sto_client", StringComparison.OrdinalIgnoreCase)
                            ? "stoVerification.stoGranted"
                            : "stoVerification.trialGranted");
                    // The agent is synced only on success, unlike the key and promo flows, which
                    // sync after every outcome.
                    await SyncAgentStatusAsync();
                    break;

                case StoEntitlementStatus.InvalidRequest:
                    SetLocalizedStatusMessage("stoVerification.invalidIdentifier");
                    break;

                case StoEntitlementStatus.Ambiguous:
                    SetLocalizedStatusMessage("stoVerification.ambiguous");
                    break;

                case StoEntitlementStatus.TrialUnavailable:
                    SetLocalizedStatusMessage("stoVerification.trialUnavailable");
                    break;

                case StoEntitlementStatus.Unavailable:
                    SetLocalizedStatusMessage("stoVerification.unavailable");
                    break;

                // The remaining statuses, and Success without a body, show the conflict message.
                default:
                    SetLocalizedStatusMessage("stoVerification.conflict");
                    break;
            }
        }
        catch (Exception)
        {
            // Every exception is shown as unavailable, without detail, and CurrentState is not
            // changed.
            SetLocalizedStatusMessage("stoVerification.unavailable");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyRuntimeStatus(AgentRuntimeStatus runtime)
    {
        IsAgentRunning = runtime.IsRunning;
        IsConnected = runtime.IsTunnelConnected;
        IsTunnelFailed = runtime.IsTunnelFailed;
        // Kept for OpenDiagnosticsFolderAsync; a status with no folder replaces the previous value
        // with null.
        _diagnosticLogDirectory = runtime.LogDirectory;

        // A blank state becomes unknown for a running agent or disconnected otherwise; other
        // values are trimmed and lower-cased, so " Connected " becomes connected.
        var normalizedState = string.IsNullOrWhiteSpace(runtime.TunnelState)
            ? (runtime.IsRunning ? "unknown" : "disconnected")
            : runtime.TunnelState.Trim().ToLowerInvariant();

        // Only transitions are logged; the first call logs too, with previousState none.
        if (!string.Equals(_lastTunnelState, normalizedState, StringComparison.Ordinal))
        {
            var previousState = _lastTunnelState ?? "none";
            _lastTunnelState = normalizedState;
            // Example: failed gives event tunnel_probe_failed at error severity, verifying gives
            // tunnel_verifying at info, and unlisted states use tunnel_state_changed at info.
            var eventCode = normalizedState switch
            {
                "connected" => "tunnel_verified",
                "failed" => "tunnel_probe_failed",
                "verifying" => "tunnel_verifying",
                _ => "tunnel_state_changed"
            };
            var severity = normalizedState == "failed" ? "error" : "info";
            var message = normalizedState switch
            {
                "connected" => "VPN tunnel verified.",
                "failed" => "VPN tunnel verification failed.",
                "verifying" => "VPN tunnel verification started.",
                "disconnected" => "VPN tunnel disconnected.",
                _ => "VPN tunnel state changed."
            };
            var details = new Dictionary<string, string?>
            {
                ["state"] = normalizedState,
                ["previousState"] = previousState,
                ["diagnosticCode"] = runtime.DiagnosticCode ?? "none"
            };

            // Process id is added only when the agent reported one.
            if (runtime.ProcessId.HasValue)
            {
                details["processId"] = runtime.ProcessId.Value.ToString();
            }

            RecordDiagnostic("tunnel", severity, eventCode, message, details);
        }
    }

    private void RecordDiagnostic(
        string component,
        string severity,
        string eventCode,
        string message,
        IReadOnlyDictionary<string, string?>? details = null)
    {
        if (_clientDiagnostics is null)
        {
            return;
        }

        // Fire-and-forget: the returned task is discarded, so callers never wait on logging and
        // its failures do not reach them.
        _ = _clientDiagnostics.RecordAsync(
            component,
            severity,
            eventCode,
            message,
            details);
    }

    /// <summary>
    /// Anything Guid.TryParse accepts, in any of its formats, counts as an internal id.
    /// </summary>
    private static bool LooksLikeInternalUserId(string value) => Guid.TryParse(value, out _);

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Keeps the selection flags in step with language changes that did not come from this view
        // model's commands.
        SelectedLanguageCode = _localizationService.CurrentLanguageCode;
        RefreshLocalizedText();
    }

    private void OnClientUpdateStateChanged(object? sender, EventArgs e)
    {
        if (_clientUpdateService is null)
        {
            return;
        }

        // Events carry no state, so the service's current state is read and applied with dismissal
        // handling on.
        ApplyUpdateState(_clientUpdateService.CurrentState);
    }

    /// <summary>
    /// Raises the derived Can* flags and re-queries each command's CanExecute; OpenCyriNixCommand
    /// also covers OpenStoVerificationCommand because they are one object, and the language
    /// commands are raised separately.
    /// </summary>
    private void UpdateCommandStates()
    {
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanDisconnect));
        OnPropertyChanged(nameof(CanInstallUpdate));
        OnPropertyChanged(nameof(CanDismissUpdate));
        OnPropertyChanged(nameof(IsUpdateReadyToInstall));
        ActivateCommand.RaiseCanExecuteChanged();
        RedeemPromoCodeCommand.RaiseCanExecuteChanged();
        RequestAccessCommand.RaiseCanExecuteChanged();
        CheckAccessRequestCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
        ConnectCommand.RaiseCanExecuteChanged();
        DisconnectCommand.RaiseCanExecuteChanged();
        ResetActivationCommand.RaiseCanExecuteChanged();
        ReturnToSavedActivationCommand.RaiseCanExecuteChanged();
        InstallUpdateCommand.RaiseCanExecuteChanged();
        DismissUpdateCommand.RaiseCanExecuteChanged();
        OpenDiagnosticsFolderCommand.RaiseCanExecuteChanged();
        OpenCyriNixCommand.RaiseCanExecuteChanged();
        CloseStoVerificationCommand.RaiseCanExecuteChanged();
        VerifyStoEntitlementCommand.RaiseCanExecuteChanged();
    }

    private void UpdateLanguageCommandStates()
    {
        SelectRussianCommand.RaiseCanExecuteChanged();
        SelectEnglishCommand.RaiseCanExecuteChanged();
    }

    private void RaiseVisualStatePropertiesChanged()
    {
        OnPropertyChanged(nameof(VisualStateName));
        OnPropertyChanged(nameof(VisualAccentKey));
        OnPropertyChanged(nameof(StatusHeroText));
    }

    /// <summary>
    /// Looks up a key in the current language through the localization service.
    /// </summary>
    private string L(string key) => _localizationService.GetString(key);

    private void SetLocalizedStatusMessage(string key)
    {
        // The key is stored before the text so RefreshLocalizedText can translate it again later.
        _statusMessageKey = key;
        StatusMessage = L(key);
    }

    private void SetDynamicStatusMessage(string prefixKey, string detail)
    {
        ClearLocalizedStatusMessage();
        // Example: prefix key error.connectFailedPrefix with an exception message gives the
        // translated prefix, a space, then that message; the key is cleared, so this text stays in
        // the language it was built in.
        StatusMessage = $"{L(prefixKey)} {detail}";
    }

    private void ClearLocalizedStatusMessage()
    {
        _statusMessageKey = null;
    }

    private string LocalizeAccessState(string accessState)
    {
        // Known states are matched ignoring case; any other value is shown as the raw server text.
        return accessState.ToLowerInvariant() switch
        {
            "active" => L("state.active"),
            "blocked" => L("state.blocked"),
            "expired" => L("state.expired"),
            _ => accessState
        };
    }

    private void RefreshLocalizedText()
    {
        // Not activated means the placeholder labels are translated again; an activated account
        // keeps its server name, and only state and expiry are rebuilt from cached values.
        if (!IsActivated)
        {
            DisplayName = L("display.notActivated");
            AccessStateLabel = L("state.pendingActivation");
            ExpiresAtLabel = L("expires.notAvailable");
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(_currentAccessStateCode))
            {
                AccessStateLabel = LocalizeAccessState(_currentAccessStateCode);
            }

            ExpiresAtLabel = _currentExpiresAtUtc?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'")
                ?? L("expires.notAvailable");
        }

        // Text with no key, whether composed or external, is left as it was.
        if (!string.IsNullOrWhiteSpace(_statusMessageKey))
        {
            StatusMessage = L(_statusMessageKey);
        }

        // preserveDismissal keeps a dismissed version dismissed while the banner text is
        // translated again.
        ApplyUpdateState(_currentUpdateState, preserveDismissal: true);
        RaiseLocalizedUiPropertiesChanged();
    }

    /// <summary>
    /// These labels read straight from L and have no backing fields, so each is raised by hand
    /// along with the visual-state trio; a new localized label must be added here.
    /// </summary>
    private void RaiseLocalizedUiPropertiesChanged()
    {
        OnPropertyChanged(nameof(AppTitle));
        OnPropertyChanged(nameof(AppSubtitle));
        OnPropertyChanged(nameof(ActivationTitle));
        OnPropertyChanged(nameof(ActivationDescription));
        OnPropertyChanged(nameof(ActivationKeyLabel));
        OnPropertyChanged(nameof(ActivateButtonLabel));
        OnPropertyChanged(nameof(PromoCodeTitle));
        OnPropertyChanged(nameof(PromoCodeDescription));
        OnPropertyChanged(nameof(PromoCodeLabel));
        OnPropertyChanged(nameof(PromoContactLabel));
        OnPropertyChanged(nameof(RedeemPromoCodeButtonLabel));
        OnPropertyChanged(nameof(AccessRequestTitle));
        OnPropertyChanged(nameof(AccessRequestDescription));
        OnPropertyChanged(nameof(AccessRequestContactLabel));
        OnPropertyChanged(nameof(RequestAccessButtonLabel));
        OnPropertyChanged(nameof(CheckAccessRequestButtonLabel));
        OnPropertyChanged(nameof(AccountLabel));
        OnPropertyChanged(nameof(DeviceLabel));
        OnPropertyChanged(nameof(AccessStateFieldLabel));
        OnPropertyChanged(nameof(ExpiresFieldLabel));
        OnPropertyChanged(nameof(RefreshButtonLabel));
        OnPropertyChanged(nameof(ConnectButtonLabel));
        OnPropertyChanged(nameof(DisconnectButtonLabel));
        OnPropertyChanged(nameof(UseNewKeyButtonLabel));
        OnPropertyChanged(nameof(OpenDiagnosticsFolderButtonLabel));
        OnPropertyChanged(nameof(CyriNixPromoText));
        OnPropertyChanged(nameof(CyriNixLearnMoreLabel));
        OnPropertyChanged(nameof(StoVerificationTitle));
        OnPropertyChanged(nameof(StoVerificationDescription));
        OnPropertyChanged(nameof(StoIdentifierTypeLabel));
        OnPropertyChanged(nameof(StoPhoneLabel));
        OnPropertyChanged(nameof(StoPlateLabel));
        OnPropertyChanged(nameof(StoVinLabel));
        OnPropertyChanged(nameof(StoIdentifierLabel));
        OnPropertyChanged(nameof(StoContactNameLabel));
        OnPropertyChanged(nameof(VerifyStoEntitlementButtonLabel));
        OnPropertyChanged(nameof(CloseStoVerificationButtonLabel));
        OnPropertyChanged(nameof(StoPrivacyNote));
        OnPropertyChanged(nameof(ReturnToSavedActivationButtonLabel));
        OnPropertyChanged(nameof(InstallUpdateButtonLabel));
        OnPropertyChanged(nameof(LaterUpdateButtonLabel));
        OnPropertyChanged(nameof(OpenMenuLabel));
        OnPropertyChanged(nameof(ExitMenuLabel));
        RaiseVisualStatePropertiesChanged();
    }

    /// <summary>
    /// Started without await from InitializeAsync; a thrown check shows as a status message, and
    /// results arrive through StateChanged.
    /// </summary>
    private async Task RunBackgroundUpdateCheckAsync()
    {
        if (_clientUpdateService is null)
        {
            return;
        }

        try
        {
            await _clientUpdateService.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            SetDynamicStatusMessage("error.updateCheckFailedPrefix", ex.Message);
        }
    }

    private void ApplyUpdateState(ClientUpdateState state, bool preserveDismissal = false)
    {
        _currentUpdateState = state;

        // A ready state whose version differs from the dismissed one clears the dismissal, so a
        // different build shows the banner again; re-translation passes preserveDismissal to skip
        // this step.
        if (!preserveDismissal &&
            state.IsReadyToInstall &&
            !string.Equals(_dismissedUpdateVersion, state.Manifest?.Version, StringComparison.OrdinalIgnoreCase))
        {
            _dismissedUpdateVersion = null;
        }

        switch (state.Stage)
        {
            case ClientUpdateStage.Downloading:
                UpdateBannerTitle = L("update.downloadingTitle");
                // The manifest version is formatted into the localized template, and the literal
                // 0.0.0 is used when there is no manifest.
                UpdateBannerMessage = string.Format(L("update.downloadingMessage"), state.Manifest?.Version ?? "0.0.0");
                IsUpdateBannerVisible = true;
                break;
            case ClientUpdateStage.ReadyToInstall:
                UpdateBannerTitle = L("update.readyTitle");
                UpdateBannerMessage = string.Format(L("update.readyMessage"), state.Manifest?.Version ?? "0.0.0");
                // The ready banner is visible unless the dismissed version equals this version,
                // compared ignoring case.
                IsUpdateBannerVisible = !string.Equals(
                    _dismissedUpdateVersion,
                    state.Manifest?.Version,
                    StringComparison.OrdinalIgnoreCase);
                break;
            case ClientUpdateStage.Failed:
                UpdateBannerTitle = L("update.failedTitle");
                // Error detail, when present, follows the failed message after a space.
                UpdateBannerMessage = string.IsNullOrWhiteSpace(state.ErrorDetail)
                    ? L("update.failedMessage")
                    : L("update.failedMessage") + " " + state.ErrorDetail;
                IsUpdateBannerVisible = true;
                break;
            default:
                // Any other stage blanks and hides the banner.
                UpdateBannerTitle = string.Empty;
                UpdateBannerMessage = string.Empty;
                IsUpdateBannerVisible = false;
                break;
        }

        // Runs even when nothing visible changed, because IsUpdateReadyToInstall and
        // CanInstallUpdate read _currentUpdateState, which has no setter to raise them.
        UpdateCommandStates();
    }
}
