/*
 * Plays a one-shot popup on a UI image. It waits hidden, then slides in from the left past center
 * with a scale punch, settles back to center, holds, and slides out to the right while fading,
 * ending hidden again. ShowSpinToWin is the entry point and restarts the sequence through a single
 * coroutine handle. HideInstant sets the resting state, both at Start and after the exit. All
 * timing follows scaled time.
 */
using System.Collections;
using UnityEngine;

public class AttackPopupUI : MonoBehaviour
{
    [Header("Animation Timing")]
    public float delayBeforeShow = 0.15f;
    public float slideDuration = 0.25f;
    public float visibleTime = 0.8f;

    [Header("Animation Positions")]
    public float offScreenX = -900f;
    public float overshootX = 80f;
    public float centerX = 0f;
    public float exitX = 900f;

    [Header("Animation Feel")]
    public float scalePunch = 1.15f;

    public RectTransform popupImage;
    public CanvasGroup canvasGroup;

    /// <summary>
    /// Handle of the running sequence, kept so a new ShowSpinToWin call can stop it; two live
    /// sequences would fight over position, scale and alpha.
    /// </summary>
    private Coroutine routine;

    void Start()
    {
        HideInstant();
    }

    public void ShowSpinToWin()
    {
        if (routine != null)
        {
            StopCoroutine(routine);
        }

        routine = StartCoroutine(AnimatePopup());
    }

    IEnumerator AnimatePopup()
    {
        popupImage.gameObject.SetActive(true);

        canvasGroup.alpha = 0f;
        // HideInstant leaves the scale at zero, so it is restored here before the slide begins.
        popupImage.localScale = Vector3.one;

        SetX(offScreenX);

        yield return new WaitForSeconds(delayBeforeShow);

        canvasGroup.alpha = 1f;

        float timer = 0f;

        while (timer < slideDuration)
        {
            timer += Time.deltaTime;

            float t = timer / slideDuration;
            // EaseOutBack rises past 1 mid-curve, so with LerpUnclamped x runs beyond overshootX:
            // at t = 0.8 the ease gives about 1.047, placing x near -900 + 980 * 1.047 ≈ 126.
            t = EaseOutBack(t);

            float x = Mathf.LerpUnclamped(
                offScreenX,
                overshootX,
                t
            );

            SetX(x);

            popupImage.localScale =
                Vector3.one *
                Mathf.LerpUnclamped(
                    scalePunch,
                    1f,
                    t
                );

            yield return null;
        }

        // Small bounce back to center
        timer = 0f;

        float bounceDuration = slideDuration * 0.45f;

        while (timer < bounceDuration)
        {
            timer += Time.deltaTime;

            float t = timer / bounceDuration;
            t = EaseOutCubic(t);

            float x = Mathf.Lerp(
                overshootX,
                centerX,
                t
            );

            SetX(x);

            yield return null;
        }

        // Snaps to exact resting values, since the final frames of the unclamped slide can leave
        // position and scale slightly off.
        SetX(centerX);
        popupImage.localScale = Vector3.one;

        yield return new WaitForSeconds(visibleTime);

        // Exit
        timer = 0f;

        while (timer < slideDuration)
        {
            timer += Time.deltaTime;

            float t = timer / slideDuration;
            t = EaseInCubic(t);

            float x = Mathf.Lerp(
                centerX,
                exitX,
                t
            );

            SetX(x);

            canvasGroup.alpha = Mathf.Lerp(
                1f,
                0f,
                t
            );

            yield return null;
        }

        HideInstant();
    }

    void HideInstant()
    {
        canvasGroup.alpha = 0f;

        popupImage.localScale = Vector3.zero;

        SetX(offScreenX);

        popupImage.gameObject.SetActive(false);
    }

    void SetX(float x)
    {
        Vector2 pos =
            popupImage.anchoredPosition;

        pos.x = x;

        popupImage.anchoredPosition = pos;
    }

    float EaseOutBack(float t)
    {
        float c1 = 1.70158f;
        float c3 = c1 + 1f;

        return 1 +
               c3 * Mathf.Pow(t - 1, 3)
            +  c1 * Mathf.Pow(t - 1, 2);
    }

    float EaseOutCubic(float t)
    {
        return 1 - Mathf.Pow(1 - t, 3);
    }

    float EaseInCubic(float t)
    {
        return t * t * t;
    }
}
