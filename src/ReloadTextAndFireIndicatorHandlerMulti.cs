using UnityEngine;
using UnityEngine.UI;

public class ReloadTextAndFireIndicatorHandlerMulti : MonoBehaviour
{
    public Text reloadingText;
    public Animator rifleAnimator;


    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        // Layer 0 only; the text shows whenever that layer's state is "reloading".
        if (rifleAnimator.GetCurrentAnimatorStateInfo(0).IsName("reloading"))
        {
            reloadingText.enabled = true;
        }
        else
        {
            reloadingText.enabled = false;
        }
    }
}
