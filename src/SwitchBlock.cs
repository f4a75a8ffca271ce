/*
 * A Toggle drawn as a sliding switch. When on, the target graphic fills the left half of its
 * parent in ColorOn; when off, it fills the right half in ColorOff. Start places it without
 * animation. Update then watches isOn, including changes made from code, and restarts MoveSwitch,
 * which feeds Move a fraction between 0 (on) and 1 (off). Each value change is also re-raised as
 * OnInvertedValueChanged with the opposite bool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;


public class SwitchBlock : Toggle
{
    [Serializable]
    public class UnityEventBool : UnityEvent<bool> { }

    RectTransform targetGraphicRectTransform = null;
    public UnityEventBool OnInvertedValueChanged;

    public Color ColorOn = Color.green;
    public Color ColorOff = Color.red;

    /// <summary>
    /// Slide duration in seconds.
    /// </summary>
    public float speed = 0.2f;

    /// <summary>
    /// The isOn value seen last frame, compared each Update to detect a change.
    /// </summary>
    bool _lastIsOn;

    protected override void Start()
    {
        base.Start();

        // Init the graphic rect transform
        if (targetGraphic)
        {
            targetGraphicRectTransform = targetGraphic.GetComponent<RectTransform>();
        }

        // Feed the reference
        _lastIsOn = isOn;

        // init the rect
        if (targetGraphicRectTransform)
        {
            targetGraphicRectTransform.anchorMin = isOn ? Vector2.zero : new Vector2(0.5f, 0f);
            targetGraphicRectTransform.anchorMax = isOn ? new Vector2(0.5f, 1f) : Vector2.one;
        }

        // init the color
        if (targetGraphic)
        {
            targetGraphic.color = isOn ? ColorOn : ColorOff;
        }

        // We need an invert event
        onValueChanged.AddListener((bool value) => { OnInvertedValueChanged.Invoke(!value); });
    }

    private void Update()
    {
        // Init the target graphic rect transorm
        if ((targetGraphicRectTransform == null) && (targetGraphic != null))
        {
            targetGraphicRectTransform = targetGraphic.GetComponent<RectTransform>();
        }

        // Play the animation on change
        if (_lastIsOn != isOn)
        {
            // Only one slide runs at a time; a new change restarts from the full duration.
            StopAllCoroutines();
            StartCoroutine(MoveSwitch());

            // Feed the reference
            _lastIsOn = isOn;
        }
    }

    IEnumerator MoveSwitch()
    {
        float maxTime = speed;
        float time = maxTime;

        while (time > 0.0f)
        {
            time -= Time.deltaTime;
            // Turning on runs delta from 1 down to 0, and turning off from 0 up to 1. For example,
            // speed 0.2 with 0.05 s elapsed gives 0.75 or 0.25. Both Lerp calls clamp, so a
            // negative time on the last pass does not overshoot.
            Move(isOn ? time / maxTime : 1f - time / maxTime);
            yield return new WaitForEndOfFrame();
        }
        // Snaps to the exact end state.
        Move(isOn ? 0 : 1);
    }

    void Move(float delta)
    {
        // Move the rectangle graphic anchor
        if (targetGraphicRectTransform)
        {
            targetGraphicRectTransform.anchorMin = Vector2.Lerp(Vector2.zero, new Vector2(0.5f, 0f), delta);
            targetGraphicRectTransform.anchorMax = Vector2.Lerp(new Vector2(0.5f, 1f), Vector2.one, delta);
        }

        // Change the color of the graphic
        if (targetGraphic)
        {
            targetGraphic.color = Color.Lerp(ColorOn, ColorOff, delta);
        }
    }
}
