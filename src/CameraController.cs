/*
 * Orbits a camera around a focus point, zooming with the scroll wheel or a two-finger pinch and
 * rotating on drag; a plain tap or click flips the UI's mode slider. Drag, scroll and click arrive
 * as EventSystem callbacks, while pinching is polled in Update from the Input System touchscreen.
 * The shared _isPinching flag keeps drags and taps from acting during a pinch. Each change ends in
 * UpdateCameraTransform, which places the camera from yaw, pitch and distance.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class CameraController : MonoBehaviour, IDragHandler, IPointerClickHandler, IScrollHandler
{
    [Header("Camera Setup")]
    public Transform targetCamera;
    public Transform targetOrbit; // 相機圍繞的目標

    [Header("Target & Distance")]
    public float distance = 150f;
    public float minDistance = 10f;
    public float maxDistance = 1000f;

    [Header("Sensitivity")]
    public float mouseSensitivity = 0.3f;     // 滑鼠/觸控板滑動(Delta)靈敏度
    public float touchSwipeSensitivity = 0.1f; // 手機滑動靈敏度 (PointerId >= 0)
    public float scrollSensitivity = 15f;     // 滑鼠滾輪縮放靈敏度
    public float pinchSensitivity = 1.0f;     // 雙指捏合縮放靈敏度 (改用 InputSystem 獲取絕對座標)

    [Header("References")]
    public UIController uiController;

    /// <summary>
    /// Yaw and pitch in degrees; the starting pitch of 20 puts the camera slightly above the orbit
    /// plane.
    /// </summary>
    private float _rotationX = 0f;
    private float _rotationY = 20f;

    private bool _isPinching = false;
    private float _lastPinchDistance = 0f;

    void Start()
    {
        // Missing references are filled from the scene: the first UIController found and the main
        // camera.
        if (uiController == null)
        {
            uiController = Object.FindFirstObjectByType<UIController>();
        }

        if (targetCamera == null && Camera.main != null)
        {
            targetCamera = Camera.main.transform;
        }

        UpdateCameraTransform();
    }

    void Update()
    {
        // 使用新 Input System 獲取當前按下的觸控數量
        int touchCount = 0;
        if (Touchscreen.current != null)
        {
            foreach (var touch in Touchscreen.current.touches)
            {
                if (touch.press.isPressed) touchCount++;
            }
        }

        // 當有兩個手指按下時，進行雙指捏合計算
        if (touchCount >= 2)
        {
            var pressed = Touchscreen.current.touches.Where(touch => touch.press.isPressed).ToArray();
            var t1 = pressed[0];
            var t2 = pressed[1];

            Vector2 pos1 = t1.position.ReadValue();
            Vector2 pos2 = t2.position.ReadValue();

            // If either touch reads at or near the screen origin, the frame is skipped and the
            // pinch state is left as it was.
            if (pos1.sqrMagnitude < 0.1f || pos2.sqrMagnitude < 0.1f) return;

            float currentDist = Vector2.Distance(pos1, pos2);

            if (!_isPinching)
            {
                _lastPinchDistance = currentDist;
                _isPinching = true;
            }
            else
            {
                float deltaDist = currentDist - _lastPinchDistance;
                // _lastPinchDistance only advances once the change passes 0.1, so slow movements
                // accumulate. Zoom scales with distance: at distance 150, a 20-pixel spread with
                // sensitivity 1 moves the camera 6 units closer.
                if (Mathf.Abs(deltaDist) > 0.1f)
                {
                    // 捏合張開 (Spread) = 拉近 (負距離)；捏合收縮 (Pinch) = 遠離 (正距離)
                    float zoomDelta = deltaDist * pinchSensitivity * (distance / 500f);
                    ChangeDistance(-zoomDelta);
                    _lastPinchDistance = currentDist;
                }
            }
        }
        else
        {
            _isPinching = false;
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        // 雙指捏合時，由 Update 接管，這裡直接跳過旋轉
        int touchCount = 0;
        if (Touchscreen.current != null)
        {
            foreach (var touch in Touchscreen.current.touches)
            {
                if (touch.press.isPressed) touchCount++;
            }
        }

        // Touches are recounted here, so a second finger blocks rotation even if Update has not
        // yet set _isPinching.
        if (_isPinching || touchCount >= 2) return;

        // 根據指針類型自動調整靈敏度: 負值代表滑鼠, >= 0 代表觸控
        float sensitivity = (eventData.pointerId >= 0) ? touchSwipeSensitivity : mouseSensitivity;

        _rotationX += eventData.delta.x * sensitivity;
        _rotationY -= eventData.delta.y * sensitivity; // 垂直視角上下旋轉

        // 限制垂直視角，防止相機翻轉 (鎖定上下 89 度)
        _rotationY = Mathf.Clamp(_rotationY, -89f, 89f);

        UpdateCameraTransform();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // 如果正在捏合或有拖動行為，不觸發切換
        if (_isPinching || eventData.dragging) return;

        // Simple Tap (左鍵輕點 或 單指觸控):切換 即時模擬 與 播放模式
        ToggleMode();
    }

    public void OnScroll(PointerEventData eventData)
    {
        float scrollDelta = eventData.scrollDelta.y;
        if (Mathf.Abs(scrollDelta) > 0.01f)
        {
            // 滾輪向上 (Scroll Up) = 拉近 (負距離)；滾輪向下 (Scroll Down) = 遠離 (正距離)
            float zoomDelta = scrollDelta * scrollSensitivity * (distance / 500f);
            ChangeDistance(-zoomDelta);
        }
    }

    private void ChangeDistance(float delta)
    {
        distance = Mathf.Clamp(distance + delta, minDistance, maxDistance);
        UpdateCameraTransform();
    }

    private void UpdateCameraTransform()
    {
        if (targetCamera == null) return;

        Vector3 focusPoint = (targetOrbit != null) ? targetOrbit.position : Vector3.zero;

        // 計算球坐標系相機的新位置
        Quaternion rotation = Quaternion.Euler(_rotationY, _rotationX, 0);
        // With both angles zero the camera sits at focus + (0, 0, -distance), looking along +Z.
        // Yaw turns it about Y and pitch tilts it out of the plane. Without targetOrbit, the world
        // origin is the focus.
        targetCamera.position = focusPoint + rotation * new Vector3(0, 0, -distance);

        targetCamera.LookAt(focusPoint);
    }

    private void ToggleMode()
    {
        if (uiController != null && uiController.modeSwitchSlider != null)
        {
            // Treats the slider as a two-state switch: values above 0.5 go to 0 and the rest go to
            // 1.
            uiController.modeSwitchSlider.value = (uiController.modeSwitchSlider.value > 0.5f) ? 0f : 1f;
        }
    }
}
