/*
 * Turns a pointer pressed and dragged inside this RectTransform into a Value vector of length 0 to
 * 1, and moves an optional handle graphic to follow it. Pointer-down captures one pointer id, and
 * drags update only for that id. Pointer-up or disabling releases the pointer and zeroes both
 * Value and the handle.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[DisallowMultipleComponent]
[RequireComponent(typeof(RectTransform))]
public sealed class MobileJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    [SerializeField] private RectTransform handle;
    [SerializeField, Range(0f, 0.9f)] private float deadZone = 0.18f;
    [SerializeField, Range(0.1f, 1f)] private float handleRange = 0.62f;

    private RectTransform area;
    /// <summary>
    /// int.MinValue means no pointer is captured, so a second finger that presses while one is held
    /// is ignored.
    /// </summary>
    private int activePointerId = int.MinValue;

    public Vector2 Value { get; private set; }

    private void Awake()
    {
        area = (RectTransform)transform;
        ResetJoystick();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (activePointerId != int.MinValue)
            return;

        activePointerId = eventData.pointerId;
        UpdateValue(eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (eventData.pointerId == activePointerId)
            UpdateValue(eventData);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.pointerId == activePointerId)
            ResetJoystick();
    }

    private void OnDisable()
    {
        ResetJoystick();
    }

    private void UpdateValue(PointerEventData eventData)
    {
        if (area == null)
            area = (RectTransform)transform;

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
            area,
            eventData.position,
            eventData.pressEventCamera,
            out var localPoint))
        {
            // If the screen point cannot be mapped into the rectangle, Value and the handle keep
            // their last state.
            return;
        }

        // Offsets are scaled by half the shorter side, so on a 200x300 area a point 50 units right
        // of center gives raw (0.5, 0). ClampMagnitude caps points outside the circle at length 1.
        var radius = Mathf.Min(area.rect.width, area.rect.height) * 0.5f;
        var raw = Vector2.ClampMagnitude((localPoint - area.rect.center) / radius, 1f);
        var magnitude = raw.magnitude;

        // Past the dead zone the length is rescaled to start from 0: with deadZone 0.18, a raw
        // length of 0.59 becomes (0.59 - 0.18) / 0.82 = 0.5.
        Value = magnitude <= deadZone
            ? Vector2.zero
            : raw.normalized * ((magnitude - deadZone) / (1f - deadZone));

        if (handle != null)
            handle.anchoredPosition = raw * (radius * handleRange);
    }

    private void ResetJoystick()
    {
        activePointerId = int.MinValue;
        Value = Vector2.zero;

        if (handle != null)
            handle.anchoredPosition = Vector2.zero;
    }
}
