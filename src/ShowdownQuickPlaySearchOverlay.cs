/*
 * Builds two Unity overlays and a small HTTP client for the ranked service. The Quick Play overlay
 * is a hidden modal built once, shown with a status line, and given a spinner that turns every
 * frame while it is visible; its cancel button calls the callback passed to Build. The room code
 * overlay polls the online panel's room state every frame and shows itself only for a waiting,
 * unranked casual or teams room while table settings are closed. It masks the code until revealed
 * and re-masks whenever the code changes. The API coroutines send one request each and pass a
 * parsed result to their callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Showdown31 {
/// <summary>Compact Quick Play matchmaking modal.</summary>
public sealed class ShowdownQuickPlaySearchOverlay : MonoBehaviour {
    /// <summary>
    /// Full-screen backdrop that holds the modal, so toggling it shows or hides the whole overlay;
    /// null until Build runs, and Show, Hide and Update do nothing before then.
    /// </summary>
    GameObject _root;
    RectTransform _spinner;
    Text _status;
    Action _cancel;

    public bool IsVisible => _root!=null && _root.activeSelf;

    /// <summary>
    /// Must run once before Show; the overlay is left inactive at the end, so nothing appears until
    /// Show is called.
    /// </summary>
    public void Build(RectTransform parent,Action cancel) {
        _cancel=cancel;
        var backdrop=UIFactory.CreatePanel(parent,"Quick Play Search Backdrop",new Color(0f,0f,0f,.72f),Vector2.zero,Vector2.one,Vector2.zero,Vector2.zero);
        _root=backdrop.gameObject;
        var modal=UIFactory.CreatePanel(backdrop.transform,"Quick Play Search Modal",new Color32(11,25,28,252),new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,Vector2.zero);
        UIFactory.SetCenteredRect(modal.rectTransform,Vector2.zero,new Vector2(560f,360f));
        var title=UIFactory.CreateText(modal.transform,"Title","QUICK PLAY",34,UIFactory.Gold,TextAnchor.UpperCenter,FontStyle.Bold);
        title.rectTransform.offsetMin=new Vector2(24f,290f); title.rectTransform.offsetMax=new Vector2(-24f,-24f);
        var hint=UIFactory.CreateText(modal.transform,"Hint","Finding an open casual table...",16,UIFactory.Muted,TextAnchor.UpperCenter,FontStyle.Bold);
        hint.rectTransform.offsetMin=new Vector2(24f,252f); hint.rectTransform.offsetMax=new Vector2(-24f,-66f);
        _spinner=UIFactory.CreateRect(modal.transform,"Spinner",new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,Vector2.zero);
        UIFactory.SetCenteredRect(_spinner,new Vector2(0f,34f),new Vector2(118f,118f));
        // Ten dots sit 36 degrees apart on a 45-unit radius with alpha rising 0.075 per dot, from
        // 0.25 for dot 0 to 0.925 for dot 9, so the spinning ring shows a fading trail; the dots
        // ignore raycasts so they never catch pointer input.
        for(int i=0;i<10;i++){ float angle=i*Mathf.PI*2f/10f; var pos=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*45f; var dot=UIFactory.CreateFlatImage(_spinner,"Search Dot "+i,new Color(UIFactory.Accent.r,UIFactory.Accent.g,UIFactory.Accent.b,Mathf.Clamp01(.25f+.075f*i)),new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,Vector2.zero); UIFactory.SetCenteredRect(dot.rectTransform,pos,new Vector2(12f,12f)); dot.sprite=UIFactory.CircleSprite; dot.type=Image.Type.Simple; dot.raycastTarget=false; }
        _status=UIFactory.CreateText(modal.transform,"Status","SEARCHING...",22,Color.white,TextAnchor.MiddleCenter,FontStyle.Bold);
        UIFactory.SetCenteredRect(_status.rectTransform,new Vector2(0f,-54f),new Vector2(480f,70f));
        // The lambda reads _cancel when clicked, so it uses whatever callback the latest Build
        // stored.
        var cancelButton=UIFactory.CreateButton(modal.transform,"CANCEL SEARCH",() => { _cancel?.Invoke(); },UIFactory.Danger,new Vector2(230f,52f));
        UIFactory.SetCenteredRect(cancelButton.GetComponent<RectTransform>(),new Vector2(0f,-130f),new Vector2(230f,52f));
        _root.SetActive(false);
    }
    /// <summary>
    /// Moving the backdrop to the last sibling draws it above the other children of its parent.
    /// </summary>
    public void Show(string message) { if(_root==null) return; SetStatus(message); _root.SetActive(true); _root.transform.SetAsLastSibling(); }
    /// <summary>
    /// Null or whitespace messages fall back to the default searching text.
    /// </summary>
    public void SetStatus(string message) { if(_status!=null) _status.text=string.IsNullOrWhiteSpace(message)?"SEARCHING...":message; }
    public void Hide() { if(_root!=null) _root.SetActive(false); }
    /// <summary>
    /// Unscaled time keeps the spinner turning at 190 degrees per second clockwise even when
    /// Time.timeScale is zero.
    /// </summary>
    void Update() { if(_root==null||!_root.activeSelf||_spinner==null)return; _spinner.Rotate(0f,0f,-190f*Time.unscaledDeltaTime); }
}

/// <summary>Persistent casual room code row visible from party creation through setup.</summary>
public sealed class ShowdownRoomCodeOverlay : MonoBehaviour {
    string _lastCode="";
    ShowdownOnlinePanel _panel;
    GameObject _root;
    Text _code;
    Button _visibilityButton;
    Image _visibilityImage;
    /// <summary>
    /// False means the code is shown masked; every new code resets it to false.
    /// </summary>
    bool _revealed;
    public void Build(RectTransform parent,ShowdownOnlinePanel panel) {
        _panel=panel;
        var row=UIFactory.CreateRect(parent,"Casual Room Code Row",new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,Vector2.zero);
        _root=row.gameObject;
        UIFactory.SetCenteredRect(row,new Vector2(120f,408f),new Vector2(560f,40f));
        // These margins narrow the code text so it starts after the label and stops before the
        // visibility and copy buttons.
        float codeLeftReservation=138f;
        float codeRightReservation=180f;
        var label=UIFactory.CreateText(row,"Label","LOBBY CODE",15,UIFactory.Muted,TextAnchor.MiddleLeft,FontStyle.Bold);
        label.rectTransform.offsetMin=Vector2.zero; label.rectTransform.offsetMax=new Vector2(-405f,0f);
        _code=UIFactory.CreateText(row,"Code",string.Empty,22,UIFactory.Gold,TextAnchor.MiddleLeft,FontStyle.Bold);
        _code.rectTransform.offsetMin=new Vector2(codeLeftReservation,0f); _code.rectTransform.offsetMax=new Vector2(-codeRightReservation,0f);
        var visGo=new GameObject("Lobby Code Visibility",typeof(RectTransform),typeof(Image),typeof(Button),typeof(ShowdownArtworkButtonHover));
        var visRect=visGo.GetComponent<RectTransform>();
        visRect.SetParent(row,false);
        UIFactory.SetCenteredRect(visRect,new Vector2(128f,0f),new Vector2(42f,42f));
        _visibilityImage=visGo.GetComponent<Image>();
        _visibilityImage.sprite=ShowdownRankedArt.Load("Buttons/Show Button 1");
        _visibilityImage.color=Color.white;
        _visibilityImage.preserveAspect=true;
        _visibilityImage.raycastTarget=true;
        _visibilityButton=visGo.GetComponent<Button>();
        _visibilityButton.targetGraphic=_visibilityImage;
        // With no transition the image is never tinted, so the Show/Hide sprite swap in Refresh is
        // the only visual feedback.
        _visibilityButton.transition=Selectable.Transition.None;
        _visibilityButton.onClick.AddListener(ToggleVisibility);
        var copy=UIFactory.CreateButton(row,"COPY CODE",CopyCode,UIFactory.Accent,new Vector2(108f,32f));
        UIFactory.SetCenteredRect(copy.GetComponent<RectTransform>(),new Vector2(230f,0f),new Vector2(108f,32f));
        var copyText=copy.GetComponentInChildren<Text>();
        if (copyText!=null) copyText.fontSize=12;
        // Stays hidden until Update sees a room state that qualifies.
        _root.SetActive(false);
    }
    void Update() {
        if(_panel==null||_root==null) return;
        OnlineRoomState state=_panel.CurrentRoomState;
        // Visible only when a room exists, the settings panel is closed, the room is not ranked,
        // its mode is casual (case-insensitive) or a teams mode, and its status is waiting.
        bool visible=state!=null && !_panel.IsTableSettingsOpen && !state.is_ranked && (string.Equals(state.game_mode,"casual",StringComparison.OrdinalIgnoreCase)||ShowdownModes.IsTeams(state.game_mode)) && string.Equals(state.status,"waiting",StringComparison.OrdinalIgnoreCase);
        // SetActive is called only when visibility actually changes, not every frame.
        if(_root.activeSelf!=visible) _root.SetActive(visible);
        if(!visible) return;
        _root.transform.SetAsLastSibling();
        // A different code replaces the stored one, masks it again and redraws, so a freshly
        // joined room never shows its code unasked.
        if(!string.Equals(_lastCode,state.code,StringComparison.Ordinal)) { _lastCode=state.code??string.Empty; _revealed=false; Refresh(); }
    }
    void ToggleVisibility() { ShowdownAudioManager.Instance?.PlayClick(); _revealed=!_revealed; Refresh(); }
    void Refresh() {
        // Masked text is always six asterisks, whatever the code's real length.
        if(_code!=null) _code.text=_revealed?(_lastCode??string.Empty):"******";
        if(_visibilityImage!=null) _visibilityImage.sprite=ShowdownRankedArt.Load(_revealed?"Buttons/Hide Button 1":"Buttons/Show Button 1");
    }
    void CopyCode() {
        // An empty or whitespace code is not copied and shows no feedback.
        if(string.IsNullOrWhiteSpace(_lastCode)) return;
        GUIUtility.systemCopyBuffer=_lastCode;
        // The label shows a confirmation for a moment, and then Refresh puts back the masked or
        // revealed code, whichever is current at that time.
        if(_code!=null) { _code.text="COPIED!"; StartCoroutine(RestoreCodeText()); }
    }
    /// <summary>
    /// Realtime wait, so the restore still happens when the game is paused by timeScale.
    /// </summary>
    System.Collections.IEnumerator RestoreCodeText() { yield return new WaitForSecondsRealtime(.75f); Refresh(); }
}

/// <summary>
/// Each public method is a coroutine that the caller must run. It sends one request to the
/// configured ranked service and calls its callback at most once, after the response arrives, when
/// a callback was given.
/// </summary>
public sealed class ShowdownRankedApi {
    readonly ShowdownAccountConfig _config;
    public ShowdownRankedApi(ShowdownAccountConfig config) { _config=config; }
    UnityEngine.Networking.UnityWebRequest Create(string method,string path,string json,string token) { return ShowdownHttp.Create(_config,method,path,json,token); }
    /// <summary>
    /// A result counts as success only on transport success, a 2xx code, an envelope with ok set
    /// and non-null data; anything else goes to Failure with the HTTP status kept.
    /// </summary>
    static OnlineApiResult<RankedProfile> ParseProfile(UnityEngine.Networking.UnityWebRequest request) { if(IsSuccess(request)){ var env=ShowdownJson.Read<RankedProfileEnvelope>(request.downloadHandler.text); if(env!=null&&env.ok&&env.data!=null) return new OnlineApiResult<RankedProfile>(true,env.data,null,null,request.responseCode); } return Failure<RankedProfile>(request); }
    static OnlineApiResult<RankedSearchData> ParseSearch(UnityEngine.Networking.UnityWebRequest request) { if(IsSuccess(request)){ var env=ShowdownJson.Read<RankedSearchEnvelope>(request.downloadHandler.text); if(env!=null&&env.ok&&env.data!=null) return new OnlineApiResult<RankedSearchData>(true,env.data,null,null,request.responseCode); } return Failure<RankedSearchData>(request); }
    static OnlineApiResult<OnlineRoomState> ParseRoom(UnityEngine.Networking.UnityWebRequest request) { if(IsSuccess(request)){ var env=ShowdownJson.Read<OnlineRoomEnvelope>(request.downloadHandler.text); if(env!=null&&env.ok&&env.data!=null) return new OnlineApiResult<OnlineRoomState>(true,env.data,null,null,request.responseCode); } return Failure<OnlineRoomState>(request); }
    static bool IsSuccess(UnityEngine.Networking.UnityWebRequest request) { return request.result==UnityEngine.Networking.UnityWebRequest.Result.Success && request.responseCode>=200 && request.responseCode<300; }
    /// <summary>
    /// Starts from a generic code and the transport error, then takes the server's error code and
    /// message when the body holds them; bad JSON is swallowed and the defaults stay. For example,
    /// a 409 whose body has only an error code keeps the transport message but takes that code.
    /// </summary>
    static OnlineApiResult<T> Failure<T>(UnityEngine.Networking.UnityWebRequest request) { string code="ranked_request_failed"; string message=string.IsNullOrWhiteSpace(request.error)?"Ranked request failed.":request.error; string text=request.downloadHandler!=null?request.downloadHandler.text:string.Empty; if(!string.IsNullOrWhiteSpace(text)){ try{ var env=ShowdownJson.Read<AccountApiErrorEnvelope>(text); if(env!=null&&env.error!=null){ if(!string.IsNullOrWhiteSpace(env.error.code))code=env.error.code; if(!string.IsNullOrWhiteSpace(env.error.message))message=env.error.message; } } catch(Exception){} } return new OnlineApiResult<T>(false,default(T),code,message,request.responseCode); }
    /// <summary>
    /// Any mode other than ranked_teams is sent as ranked_standard, so passing casual searches
    /// standard ranked. The party id is the argument, else the social overlay's current party, else
    /// empty.
    /// </summary>
    public System.Collections.IEnumerator Search(string token,Action<OnlineApiResult<RankedSearchData>> done,string mode="ranked_standard",string partyId=null) { var json=UnityEngine.JsonUtility.ToJson(new RankedSearchRequest{mode=mode=="ranked_teams"?"ranked_teams":"ranked_standard",party_id=partyId??(ShowdownSocialOverlay.Instance!=null?ShowdownSocialOverlay.Instance.CurrentPartyId:string.Empty)??string.Empty,device_hash=ShowdownRankedIdentity.DeviceHash,instance_id=ShowdownRankedIdentity.InstanceId,card_back_key=ShowdownVisuals.SelectedCardBackKey}); using(var request=Create("POST","/ranked/search",json,token)) { yield return request.SendWebRequest(); if(done!=null) done(ParseSearch(request)); } }
    public System.Collections.IEnumerator Status(string token,Action<OnlineApiResult<RankedSearchData>> done) { var json=UnityEngine.JsonUtility.ToJson(new RankedStatusRequest{device_hash=ShowdownRankedIdentity.DeviceHash,instance_id=ShowdownRankedIdentity.InstanceId}); using(var request=Create("POST","/ranked/status",json,token)) { yield return request.SendWebRequest(); if(done!=null) done(ParseSearch(request)); } }
    /// <summary>
    /// Success needs the server to confirm cancelled; a 2xx reply with cancelled false is reported
    /// through Failure, which then carries ok false and the default code unless the body has an
    /// error.
    /// </summary>
    public System.Collections.IEnumerator Cancel(string token,Action<OnlineApiResult<bool>> done) { var json=UnityEngine.JsonUtility.ToJson(new RankedStatusRequest{device_hash=ShowdownRankedIdentity.DeviceHash,instance_id=ShowdownRankedIdentity.InstanceId}); using(var request=Create("POST","/ranked/cancel",json,token)) { yield return request.SendWebRequest(); var env=IsSuccess(request)?ShowdownJson.Read<RankedSimpleEnvelope>(request.downloadHandler.text):null; if(env!=null&&env.ok&&env.data!=null&&env.data.cancelled&&done!=null) done(new OnlineApiResult<bool>(true,true,null,null,request.responseCode)); else if(done!=null) done(Failure<bool>(request)); } }
    /// <summary>
    /// The reply is parsed as a room state, so the callback receives the room as the server returns
    /// it after the vote.
    /// </summary>
    public System.Collections.IEnumerator Vote(string token,string code,bool vote,Action<OnlineApiResult<OnlineRoomState>> done) { var json=UnityEngine.JsonUtility.ToJson(new RankedVoteRequest{code=code,vote=vote}); using(var request=Create("POST","/ranked/vote",json,token)) { yield return request.SendWebRequest(); if(done!=null) done(ParseRoom(request)); } }
    /// <summary>
    /// A GET request with no JSON body; only the token identifies the player.
    /// </summary>
    public System.Collections.IEnumerator Profile(string token,Action<OnlineApiResult<RankedProfile>> done) { using(var request=Create("GET","/ranked/profile",null,token)) { yield return request.SendWebRequest(); if(done!=null) done(ParseProfile(request)); } }
}
}
