// Stand-in for Cinemachine (not Cinemachine's code): the brain on the camera puts the camera, after every
// Update, where the live virtual camera (highest priority, enabled) is and turns it to what that one looks at.
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineVirtualCamera : MonoBehaviour
    {
        public int Priority = 10;
        public Transform Follow;
        public Transform LookAt;
        public Vector3 FollowOffset = new Vector3(0f, 2f, -6f);
    }

    [RequireComponent(typeof(Camera))]
    public class CinemachineBrain : MonoBehaviour
    {
        // The enabled virtual camera with the highest priority.
        public CinemachineVirtualCamera ActiveVirtualCamera
        {
            get
            {
                CinemachineVirtualCamera best = null;
                foreach (CinemachineVirtualCamera v in FindObjectsOfType<CinemachineVirtualCamera>())
                {
                    if (v.isActiveAndEnabled && (best == null || v.Priority > best.Priority))
                    {
                        best = v;
                    }
                }
                return best;
            }
        }

        void LateUpdate()
        {
            CinemachineVirtualCamera v = ActiveVirtualCamera;
            if (v == null)
            {
                return;
            }
            if (v.Follow != null)
            {
                v.transform.position = v.Follow.position + v.FollowOffset;
            }
            if (v.LookAt != null && v.LookAt.position != v.transform.position)
            {
                v.transform.rotation = Quaternion.LookRotation(v.LookAt.position - v.transform.position);
            }
            transform.SetPositionAndRotation(v.transform.position, v.transform.rotation);
        }
    }
}
