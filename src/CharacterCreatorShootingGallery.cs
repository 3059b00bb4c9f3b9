/*
 * Runs a character-creation screen played as a shooting gallery. Targets under Waa report hits by
 * string id, and each id changes the gender, animal, names or meat reward. Names are pre-rolled
 * for every animal and both genders from madlib buckets; the current gender and animal index pick
 * which ones are shown. Activation slides the camera between two x positions, and onFinished
 * reports play as true and back as false. Reaching the meat threshold queues a special target
 * sequence on a rail.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class CharacterCreatorShootingGallery : MonoBehaviour
{
    [System.Serializable]
    public struct AnimalInfo
    {
        public string animal;
        public string girlNames;
        public string boyNames;
    }
    public AnimalInfo[] animalNames;

    public string lastNameBucket = "%cc_cowboylastname%";

    public string firstNamePrompt;
    public string lastNamePrompt;

    public DialogPrompt promptPrefab;

    public Text firstNameText;
    public Text lastNameText;

    public DigitSprites reward;
    public PortraitBuilder portrait;

    public int minMeatReward = 500;
    public int maxMeatReward = 1250;
    public int minDuckReward = 1;
    public int maxDuckReward = 15;
    public int minBullseyeReward = 10;
    public int maxBullseyeReward = 30;

    /// <summary>
    /// Integer Random.Range excludes the max, so with the defaults a duck adds 1 to 14 and a
    /// bullseye adds 10 to 29.
    /// </summary>
    public int duckReward { get { return Random.Range(minDuckReward, maxDuckReward); } }
    public int bullseyeReward { get { return Random.Range(minBullseyeReward, maxBullseyeReward); } }

    public float minCameraMoveSpeed = 1.0f;

    [System.Serializable]
    public struct MenuButton
    {
        public Transform button;
        public Transform up;
        public Transform right;
        public Transform down;
        public Transform left;
        public Transform auto;
    }
    public MenuButton[] menuButtons;

    public int meatRewardNotificationThreshold = 2000;
    public ShootingGalleryTargetRail railRewardNotification;
    public ShootingGalleryTargetRail.Target[] rewardNotificationTargets;

    /// <summary>
    /// Set when the gender or a full reroll changes; Update rebuilds the portrait on the next
    /// active, unpaused frame.
    /// </summary>
    private bool m_fPortraitNeedsUpdating = true;

    public Transform playButtonNavTransform;
    public Transform backButtonNavTransform;
    public System.Action<bool> onFinished;

    private const string PROMPT_STYLE = "prompt_charactername";

    IEnumerator m_ienMoveCamera;

    int m_iAnimal;
    Gender m_gender;
    
    public bool isCowgirl { get { return m_gender == Gender.Cowgirl; } }
    
    string[] m_aStrNameGirl;
    string[] m_aStrNameBoy;
    string m_strNameLastCowgirl;
    string m_strNameLastCowboy;

    public string fullName { get { return firstName + " " + lastName; } }
    /// <summary>
    /// Indexes the per-animal name arrays, so ChooseNewRandomNames must have filled them before
    /// this is read.
    /// </summary>
    public string firstName { get { return m_gender == Gender.Cowgirl ? m_aStrNameGirl[m_iAnimal] : m_aStrNameBoy [m_iAnimal]; } }
    public string lastName { get { return m_gender == Gender.Cowgirl ? m_strNameLastCowgirl : m_strNameLastCowboy; } }

    int m_meatReward;
    public int meatReward { get { return m_meatReward; } }
    /// <summary>
    /// Index 0 gives null, and gender changes reset the index to 0.
    /// </summary>
    public string animal { get { return m_iAnimal < 1 ? null : animalNames[m_iAnimal].animal; } }

    void Start()
    {
        NamedShootable[] ars = Waa.instance.GetComponentsInChildren<NamedShootable>();
        if (ars != null)
        {
            for (int i = 0; i < ars.Length; i++)
                ars[i].onHit += OnHitShootable;
        }

        ShootingGalleryTargetRail[] rails = Waa.instance.GetComponentsInChildren<ShootingGalleryTargetRail>();
        if (rails != null)
        {
            for (int i = 0; i < rails.Length; i++)
                rails[i].onHitTarget += OnHitShootable;
        }

        Randomize();
    }

    void RandomizeName()
    {
        ChooseNewRandomNames();
        UpdateInfo();
    }


    void Randomize()
    {
        ChooseNewRandomNames();
        m_gender = Random.Range(0, 2) == 0 ? Gender.Cowgirl : Gender.Cowboy;
        // Integer Random.Range excludes maxMeatReward, so the default range is 500 to 1249.
        m_meatReward = Random.Range(minMeatReward, maxMeatReward);
        UpdateInfo();
    }

    void ChooseNewRandomNames()
    {
        // Both arrays are sized once, on the first call, from animalNames.Length.
        if (m_aStrNameBoy == null)
        {
            m_aStrNameBoy = new string[animalNames.Length];
            m_aStrNameGirl = new string[animalNames.Length];
        }
        for (int j = 0; j < animalNames.Length; j++)
        {
            m_aStrNameBoy[j] = MCommand.MadlibString(animalNames[j].boyNames);
            m_aStrNameGirl[j] = MCommand.MadlibString(animalNames[j].girlNames);
        }

        // The two last names are rolled separately, so switching gender shows a different surname.
        m_strNameLastCowgirl = MCommand.MadlibString(lastNameBucket);
        m_strNameLastCowboy = MCommand.MadlibString(lastNameBucket);
    }

    void UpdateInfo()
    {
        firstNameText.text = firstName;
        lastNameText.text = lastName;
        reward.number = m_meatReward;
    }

    bool m_fActivated = false;

    bool isActivated
    {
        get { return m_fActivated; }
        set
        {
            // Repeated values are ignored, so setting the same state does not restart the camera
            // move.
            if (value == m_fActivated)
                return;
            m_fActivated = value;

            if(m_fActivated)
            {
                // Activation moves the camera to x 1024; deactivation moves it back to 256.
                MoveCamera(1024.0f);
            }
            else
            {
                MoveCamera(256.0f);
            }
        }
    }

    public void Activate()
    {
        isActivated = true;
    }

    void Update()
    {
        if (!isActivated)
            return;
        if (ClockState.IsPaused(ClockState.Clock.World))
            return;
        // Escape acts the same as shooting the back target.
        if (Controls.ui.GetKeycodeDown(KeyCode.Escape))
        {
            GoBack();
        }

        if (m_fPortraitNeedsUpdating)
        {
            m_fPortraitNeedsUpdating = false;
            if (portrait != null)
            {
                portrait.ConfigureFromData(null);
                portrait.SetGender(m_gender);
            }
        }
    }

    void MoveCamera(float xGoal)
    {
        // Stops any move in progress so that two coroutines never drive the camera at once.
        if (m_ienMoveCamera != null)
            StopCoroutine(m_ienMoveCamera);
        m_ienMoveCamera = IenMoveCamera(xGoal);
        StartCoroutine(m_ienMoveCamera);
    }

    IEnumerator IenMoveCamera(float xGoal)
    {
        Camera cam = Waa.instance.GetComponentInChildren<Camera>();
        if (cam == null)
            yield return null;
        Vector3 posCur = cam.transform.position;

        while (Mathf.Abs(posCur.x - xGoal) > minCameraMoveSpeed)
        {
            yield return new WaitForEndOfFrame();
            float dT = ClockState.Dt(ClockState.Clock.World);
            // Exponential approach that keeps 10% of the gap per second of world time, e.g. a
            // 768-unit gap shrinks to about 77 after one second.
            float xNext = xGoal + (posCur.x - xGoal) * Mathf.Pow(0.1f, dT);
            // Enforces a minimum step of minCameraMoveSpeed so the approach finishes; the loop
            // stops within that distance and snaps to the goal.
            if (Mathf.Abs(posCur.x - xNext) < minCameraMoveSpeed)
                xNext = posCur.x + minCameraMoveSpeed * Mathf.Sign(xNext - posCur.x);
            posCur.x = xNext;
            cam.transform.position = posCur;
        }

        posCur.x = xGoal;
        cam.transform.position = posCur;
        yield return null;
    }

    void OnHitShootable(string strId)
    {
        Debug.Log("Shootable [" + strId + "] hit");
        if (strId == "play")
        {
            onFinished.Invoke(true);
        }
        else if (strId == "back")
        {
            GoBack();
        }
        else if (strId == "dice")
        {
            Randomize();
            m_fPortraitNeedsUpdating = true;
        }
        else if (strId == "female")
        {
            m_gender = Gender.Cowgirl;
            // A gender change resets the animal to index 0 and rerolls every name.
            m_iAnimal = 0;
            m_fPortraitNeedsUpdating = true;
            RandomizeName();
        }
        else if (strId == "male")
        {
            m_gender = Gender.Cowboy;
            m_iAnimal = 0;
            m_fPortraitNeedsUpdating = true;
            RandomizeName();
        }
        else if (strId == "duck")
        {
            m_meatReward += duckReward;
        }
        else if (strId == "bullseye")
        {
            m_meatReward += bullseyeReward;
        }
        else if (strId == "firstname")
        {
            PromptCharacterName(true);
        }
        else if (strId == "lastname")
        {
            PromptCharacterName(false);
        }
        else
        {
            // Any other id is first matched against animal names and otherwise parsed as a number,
            // so numeric target ids add that much meat.
            bool fAnimal = false;
            for (int i = 0; i < animalNames.Length; i++)
            {
                if (strId == animalNames[i].animal)
                {
                    fAnimal = true;
                    m_iAnimal = i;
                    RandomizeName();
                    break;
                }
            }

            int nMeat;
            if(!fAnimal && int.TryParse(strId, out nMeat))
            {
                m_meatReward += nMeat;
            }
        }

        var n = meatReward;
        // The sequence is assigned only when not already set, so ForceSpecialTargetNext fires once
        // per crossing. Dropping below the threshold clears it only if it is still this sequence.
        if (n >= meatRewardNotificationThreshold)
        {
            if (railRewardNotification != null
                && railRewardNotification.specialTargetSequence != rewardNotificationTargets)
            {
                railRewardNotification.specialTargetSequence = rewardNotificationTargets;
                railRewardNotification.ForceSpecialTargetNext();
            }
        }
        else
        {
            if (railRewardNotification != null
                && railRewardNotification.specialTargetSequence == rewardNotificationTargets)
            {
                railRewardNotification.specialTargetSequence = null;
            }
        }

        UpdateInfo();
    }

    /// <summary>
    /// Deactivating starts the camera move back before listeners receive false.
    /// </summary>
    public void GoBack()
    {
        isActivated = false;
        onFinished.Invoke(false);
    }

    void PromptCharacterName(bool fFirst)
    {
        // The prompt is wrapped in a DelayState given 0.1 and receives the current name. The
        // callback writes the reply into the slot for the gender and animal current when it runs.
        WestOfLoathing.instance.state_machine.Push(
            new DelayState(
                new PromptState(PROMPT_STYLE, fFirst ? firstName : lastName, fFirst ? firstNamePrompt : lastNamePrompt,
                delegate(string strResponse)
                {
                    if (fFirst)
                    {
                        if (m_gender == Gender.Cowgirl)
                            m_aStrNameGirl[m_iAnimal] = strResponse;
                        else
                            m_aStrNameBoy[m_iAnimal] = strResponse;
                    }
                    else
                    {
                        // This class only ever sets m_gender to Cowgirl or Cowboy, so the default
                        // branch is the Cowgirl case.
                        switch (m_gender)
                        {
                            case Gender.Cowboy:
                                m_strNameLastCowboy = strResponse;
                                break;
                            default:
                                m_strNameLastCowgirl = strResponse;
                                break;
                        }
                    }
                    UpdateInfo();
                }
                ),
                0.1f, false
            )
        );
    }
}
