/*
 * Runs the appearance editor page under UIManager's page container. On load it builds animation
 * rows from a content catalog without waiting, then part rows and a preset row read from
 * SelectAppearance.Instance, which must already exist. Each row action changes SelectAppearance
 * and then refreshes the index labels. The preset number is recomputed after any manual change, so
 * it tracks whether the current look matches a preset. Confirm posts the captured appearance
 * string with the access token and hands it to GameEntry only after the server accepts it. Leases
 * on the catalog and the playing clip are held until unload.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

public class UISelectAppearance : AddressableInstance<UISelectAppearance>, IDragHandler
{
    [SerializeField] private Button btnRandom;
    [SerializeField] private Button btnConfirm;
    [SerializeField] private Button btnRandomPose;
    [SerializeField] private Transform animationPanel;
    [SerializeField] private AppearanceSelectionRow animationRowTemplate;
    [SerializeField] private AppearanceSelectionRow partRowTemplate;

    private readonly Dictionary<PartsType, TMP_Text> _indexLabels = new Dictionary<PartsType, TMP_Text>();
    private TMP_Text _presetIndexLabel;
    private int _currentPresetNumber;
    private AddressableAssetLease<CharacterContentCatalog> _animationCatalogLease;
    private AddressableAssetLease<AnimationClip> _animationClipLease;
    /// <summary>
    /// Incremented per animation request and on unload, so a clip that finishes loading after a
    /// newer request or after unload is discarded.
    /// </summary>
    private int _animationLoadVersion;
    /// <summary>
    /// Blocks a second confirm while a save is in flight; it is reset in the finally below.
    /// </summary>
    private bool _submitting;

    protected override Transform Parent => UIManager.Instance.pageContainer;

    protected override void OnLoaded()
    {
        animationPanel.gameObject.SetActive(true);
        BuildAnimationControlsAsync();
        BuildPartControls();

        btnRandom.onClick.AddListener(Randomize);
        btnConfirm.onClick.AddListener(ConfirmAppearance);
        btnRandomPose.onClick.AddListener(RandomPose);
    }

    protected override void OnUnloading()
    {
        // Bumping the version first makes any pending PlayAnimationAsync dispose its clip rather
        // than store it in a released page.
        _animationLoadVersion++;
        _animationClipLease?.Dispose();
        _animationClipLease = null;
        _animationCatalogLease?.Dispose();
        _animationCatalogLease = null;
    }

    private async void BuildAnimationControlsAsync()
    {
        try
        {
            // Rows are cloned beside the hidden template, so only the clones appear in the list.
            Transform content = animationRowTemplate.transform.parent;
            animationRowTemplate.gameObject.SetActive(false);

            AddressableAssetLease<CharacterContentCatalog> catalogLease =
                await CharacterContentService.LoadCatalogAsync();
            // The page may have been destroyed during the await; the lease is then disposed so the
            // catalog is not kept loaded.
            if (!this)
            {
                catalogLease.Dispose();
                return;
            }

            _animationCatalogLease?.Dispose();
            _animationCatalogLease = catalogLease;

            foreach (CharacterAnimationEntry anim in _animationCatalogLease.Asset.Animations)
            {
                AppearanceSelectionRow row = Instantiate(animationRowTemplate, content, false);
                row.name = "Animation_" + anim.Id;
                // Falls back to the catalog's display name when no localized name is registered
                // for the id.
                row.NameLabel.text = CharacterDisplayNames.AnimationChineseNames.TryGetValue(anim.Id, out string chineseName)
                    ? chineseName
                    : anim.DisplayName;
                row.SetPrimaryAction(() => PlayAnimationAsync(anim));
                row.gameObject.SetActive(true);
            }
        }
        catch (Exception exception)
        {
            Debug.LogException(exception, this);
        }
    }

    private async void PlayAnimationAsync(CharacterAnimationEntry anim)
    {
        try
        {
            // Example: tapping A then B gives versions 1 and 2; if A's clip arrives after B's
            // request started, 1 != 2 and A's lease is disposed.
            int loadVersion = ++_animationLoadVersion;
            AddressableAssetLease<AnimationClip> clipLease =
                await CharacterContentService.LoadAnimationAsync(anim);
            if (!this || loadVersion != _animationLoadVersion)
            {
                clipLease.Dispose();
                return;
            }

            // The previous clip is released only once its replacement has loaded.
            _animationClipLease?.Dispose();
            _animationClipLease = clipLease;
            SelectAppearance.Instance?.PlayAnimation(clipLease.Asset);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception, this);
        }
    }

    private async void ConfirmAppearance()
    {
        try
        {
            if (_submitting || SelectAppearance.Instance == null) return;

            _submitting = true;
            string appearance = SelectAppearance.Instance.CaptureAppearance();
            try
            {
                // Failures here are logged but never rethrown, so the page stays open and the user
                // can try again.
                ApiResponse<MessageResponse> response = await SaveAppearanceAsync(appearance);
                if (!response.Success)
                {
                    Debug.LogError("Failed to save character appearance: " + response.Error);
                    return;
                }

                // Reached only when the request succeeded and the response reports success.
                GameEntry.Instance.CompleteAppearanceSelection(appearance);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            finally
            {
                _submitting = false;
            }
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (SelectAppearance.Instance)
            SelectAppearance.Instance.RotatePreview(-eventData.delta.x * 0.18f);
    }

    private void RandomPose()
    {
        if (!SelectAppearance.Instance) return;

        if (SelectAppearance.Instance.ApplyRandomPose(out string appliedPose, out string error))
        {
            Debug.Log(appliedPose, this);
        }
        else
        {
            Debug.LogError("Could not apply a random pose: " + error, this);
        }
    }

    private void BuildPartControls()
    {
        Transform content = partRowTemplate.transform.parent;
        partRowTemplate.gameObject.SetActive(false);
        BuildPresetControl(content);
        // Row order follows PartsByType; _indexLabels collects each row's label for later
        // refreshes.
        foreach (KeyValuePair<PartsType, Parts> entry in SelectAppearance.Instance.PartsByType)
        {
            PartsType type = entry.Key;
            Parts part = entry.Value;
            AppearanceSelectionRow row = Instantiate(partRowTemplate, content, false);
            row.name = "Appearance_" + type;
            row.gameObject.SetActive(true);
            row.NameLabel.text = CharacterDisplayNames.PartChineseNames.TryGetValue(type, out string chineseName)
                ? chineseName
                : type.ToString();
            _indexLabels[type] = row.IndexLabel;
            row.Icon.sprite = part.SpriteIcon;
            row.Icon.preserveAspect = true;
            row.SetPreviousAction(() => Change(type, -1));
            row.SetNextAction(() => Change(type, 1));
            UpdateIndexLabel(type);
        }
    }

    private void BuildPresetControl(Transform content)
    {
        AppearanceSelectionRow row = Instantiate(partRowTemplate, content, false);
        row.name = "Appearance_Preset";
        // Moves the preset row above all part rows, whatever order it was created in.
        row.transform.SetAsFirstSibling();
        _presetIndexLabel = row.IndexLabel;
        row.NameLabel.text = "预设";
        row.Icon.gameObject.SetActive(false);
        row.Bg.color = new Color(0f, 0f, 0f, 0.1f);
        row.SetPreviousAction(() => ChangePreset(-1));
        row.SetNextAction(() => ChangePreset(1));

        // The starting preset number comes from the current look; 0 is shown as no matching
        // preset.
        _currentPresetNumber = CharacterAppearancePresets.FindPresetNumber(SelectAppearance.Instance.CaptureAppearance());
        UpdatePresetIndexLabel();
        row.gameObject.SetActive(true);
    }

    private void ChangePreset(int direction)
    {
        int count = CharacterAppearancePresets.Count;
        int next;
        // From no preset, stepping back goes to the last preset and forward to the first.
        if (_currentPresetNumber == 0)
        {
            next = direction < 0 ? count : 1;
        }
        else
        {
            // Wraps within 1..count and moves one step whatever the size of direction: with 5
            // presets, 5 plus 1 gives ((5-1+1+5)%5)+1 = 1, and 1 minus 1 gives ((1-1-1+5)%5)+1 =
            // 5.
            next = ((_currentPresetNumber - 1 + Math.Sign(direction) + count) % count) + 1;
        }

        SelectAppearance.Instance.ApplyPreset(next);
        _currentPresetNumber = next;
        UpdatePresetIndexLabel();
        // A preset can change every part, so all part labels are refreshed.
        UpdateAllPartIndexLabels();
    }

    private void Change(PartsType type, int direction)
    {
        SelectAppearance.Instance.ChangeSelection(type, direction);
        UpdateIndexLabel(type);
        // A manual part change may make the look match a preset or stop matching one.
        RefreshPresetNumber();
    }

    private void Randomize()
    {
        SelectAppearance.Instance.Randomize();
        UpdateAllPartIndexLabels();
        RefreshPresetNumber();
    }

    private void UpdateAllPartIndexLabels()
    {
        foreach (PartsType type in _indexLabels.Keys) UpdateIndexLabel(type);
    }

    private void RefreshPresetNumber()
    {
        _currentPresetNumber = CharacterAppearancePresets.FindPresetNumber(SelectAppearance.Instance.CaptureAppearance());
        UpdatePresetIndexLabel();
    }

    private void UpdatePresetIndexLabel()
    {
        if (_presetIndexLabel != null)
            _presetIndexLabel.text = _currentPresetNumber == 0
                ? "-- / " + CharacterAppearancePresets.Count
                : _currentPresetNumber + " / " + CharacterAppearancePresets.Count;
    }

    private void UpdateIndexLabel(PartsType type)
    {
        if (!_indexLabels.TryGetValue(type, out TMP_Text label)) return;

        int selectedIndex = SelectAppearance.Instance.GetSelectedIndex(type);
        int count = SelectAppearance.Instance.GetOptionCount(type);
        // The selected index is zero-based: index 2 of 7 shows "3 / 7", and a negative index shows
        // "-- / 7".
        label.text = selectedIndex < 0 ? "-- / " + count : (selectedIndex + 1) + " / " + count;
    }

    private static async Task<ApiResponse<MessageResponse>> SaveAppearanceAsync(string appearance)
    {
        var body = new AppearanceRequest { appearance = appearance };
        using UnityWebRequest request = new UnityWebRequest("https://api.studio.example/appearance", "POST")
        {
            uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body))),
            downloadHandler = new DownloadHandlerBuffer(),
            timeout = 20
        };
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Authorization", "Bearer " + GameEntry.Instance.AccessToken);
        // The completed event is bridged to a task so the request can be awaited; the using
        // declaration disposes the request after a result is built.
        var completion = new TaskCompletionSource<bool>();
        request.SendWebRequest().completed += _ => completion.TrySetResult(true);
        await completion.Task;

        if (request.result == UnityWebRequest.Result.Success)
            return ApiResponse<MessageResponse>.Ok(JsonUtility.FromJson<MessageResponse>(request.downloadHandler.text));

        // An empty error body skips parsing, and the server's error text is preferred over the
        // transport error message.
        ErrorResponse error = string.IsNullOrWhiteSpace(request.downloadHandler.text)
            ? null
            : JsonUtility.FromJson<ErrorResponse>(request.downloadHandler.text);
        return ApiResponse<MessageResponse>.Fail(
            error != null && !string.IsNullOrWhiteSpace(error.error) ? error.error : request.error);
    }

    [Serializable]
    private sealed class AppearanceRequest
    {
        public string appearance;
    }
}
