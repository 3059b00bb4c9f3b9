/*
 * Builds a character by picking a gender, keeping a separate first and last name for each gender,
 * and turning slider positions into a reward number shown on a poster. Start wires the slider
 * listeners, then randomizes gender, names and sliders before computing the first reward. Gender
 * changes flag the portrait for an update, which Update applies once the portrait's configurator
 * and avatar exist. Gender and slider changes both restart a timed overlay with a spinning icon.
 * The play and back buttons only forward to optional callbacks.
 */
using UnityEngine;
using UnityEngine.UI;

public class CharacterCreator : MonoBehaviour {

	public bool isCowgirl { get; private set; }
	public int meatReward { get; private set; }

	public PrefabView portraitPrefabView;
	public GameObject renderingOverlay;
	public RectTransform renderingSpinner;
	public float spinnerSpeed = 360f;
	public float renderTime = 1.5f;

	public Text posterName;
	public DigitSprites posterReward;

	public Image cowboySelected;
	public Image cowgirlSelected;

	public InputField firstNameInput;
	public Text firstNameText;
	public InputField lastNameInput;
	public Text lastNameText;

	public Vector2 rewardBezier = Vector2.up;
	public Text[] sliderLabels;
	public Slider[] sliders;

	/// <summary>
	/// Bezier control values, three per slider in slider order; built by RandomizeSliders, so
	/// OnSliderChanged cannot run before it.
	/// </summary>
	private float[] m_aG;

	private string m_strNameFirstCowboy = "Bob";
	private string m_strNameLastCowboy = "Earp";
	private string m_strNameFirstCowgirl = "Alice";
	private string m_strNameLastCowgirl = "Calhoun";

	public System.Action onPlayButton;
	public System.Action onBackButton;

	private bool m_fPortraitNeedsUpdating;
	private bool m_fRerender;
	/// <summary>
	/// World-clock time until which the rendering overlay stays up; each rerender request pushes it
	/// to now plus renderTime.
	/// </summary>
	private double m_tPortraitUpdateDone;

	void Start() {
		foreach( var slider in sliders ) {
			slider.onValueChanged.AddListener( OnSliderChanged );
		}

		RandomizeGender();
		RandomizeName();
		RandomizeSliders();
		// Computes the reward once here in case setting the slider values fired no change event.
		OnSliderChanged( 0f );
	}

	void Update() {
		if( m_fPortraitNeedsUpdating ) {
			// if we need to rerender, leave the overlay on a bit
			m_fRerender = true;
			// The flag stays set while the portrait instance or its components are missing, so
			// this retry runs every frame until they appear.
			if( portraitPrefabView != null ) {
				var gobjPortraitInstance = portraitPrefabView.prefabInstance;
				if( gobjPortraitInstance != null ) {
					var avatarconfigurator = gobjPortraitInstance.GetComponentInChildren<AvatarConfigurator>();
					var avatar = gobjPortraitInstance.GetComponentInChildren<PlayerAvatar>();
					if( avatarconfigurator != null && avatar != null ) {
						// only clear if we did something
						m_fPortraitNeedsUpdating = false;

						var gender = isCowgirl ? Gender.Cowgirl : Gender.Cowboy;
						avatarconfigurator.avatarConfiguration.gender = gender;
						avatarconfigurator.avatarConfiguration.face = avatar.SprFaceNormal( gender );
					}
				}
			}
		}

		if( m_fRerender ) {
			m_fRerender = false;
			m_tPortraitUpdateDone = ClockState.T( ClockState.Clock.World ) + renderTime;
		}

		// The spinner turns spinnerSpeed degrees per world-clock second; with 360 and a 1.5 s
		// renderTime it makes one and a half turns.
		if( ClockState.T( ClockState.Clock.World ) < m_tPortraitUpdateDone ) {
			renderingOverlay.SetActive( true );
			var eulerAngles = renderingSpinner.localEulerAngles;
			eulerAngles.z += ClockState.Dt( ClockState.Clock.World ) * spinnerSpeed;
			renderingSpinner.localEulerAngles = eulerAngles;
		}
		else {
			renderingOverlay.SetActive( false );
		}
	}

	public void RandomizeGender() {
		if( UnityEngine.Random.Range( 0, 2 ) == 0 ) {
			OnCowgirlButton();
		} else {
			OnCowboyButton();
		}
	}

	public void OnCowboyButton() {
		isCowgirl = false;
		UpdateGenderUI();
	}

	public void OnCowgirlButton() {
		isCowgirl = true;
		UpdateGenderUI();
	}

	/// <summary>
	/// Quadratic Bezier through p[i0], p[i0+1] and p[i0+2]; for points 2, 4, 6 and u = 0.5 it gives
	/// 0.5 + 2 + 1.5 = 4.
	/// </summary>
	private float Bezier( float u, float[] p, int i0 ) {
		return p[i0] * ( 1 - u ) * ( 1 - u ) + p[i0 + 1] * 2 * ( 1 - u ) * u + p[i0 + 2] * u * u;
	}

	/// <summary>
	/// Sums each slider's curve value, sampled at value/maxValue and truncated to int before
	/// adding, so the reward is an integer total of per-slider parts.
	/// </summary>
	public void OnSliderChanged( float gIgnored ) {
		meatReward = 0;
		for( int i = 0, c = sliders.Length; i < c; ++i ) {
			var u = sliders[i].value / sliders[i].maxValue;
			meatReward += (int)Bezier( u, m_aG, 3 * i );
		}
		posterReward.number = meatReward;

		m_fRerender = true;
	}

	private void UpdateGenderUI() {
		var clr = cowboySelected.color;
		clr.a = isCowgirl ? 0f : 1f;
		cowboySelected.color = clr;

		clr = cowgirlSelected.color;
		clr.a = isCowgirl ? 1f : 0f;
		cowgirlSelected.color = clr;

		ShowFirstName();
		ShowLastName();
		UpdatePosterName();

		// Consumed by Update, which writes the gender and matching face into the portrait
		// configuration.
		m_fPortraitNeedsUpdating = true;
	}

	/// <summary>
	/// Rolls names for both genders so that switching gender later shows a name without another
	/// roll.
	/// </summary>
	public void RandomizeName() {
		RandomizeFirstName( true );
		RandomizeFirstName( false );
		RandomizeLastName( true );
		RandomizeLastName( false );
		UpdatePosterName();
	}

	private void ShowFirstName() {
		if( firstNameInput != null ) {
			firstNameInput.text = firstName;
		}
		if( firstNameText != null ) {
			firstNameText.text = firstName;
		}
	}

	private void ShowLastName() {
		if( lastNameInput != null ) {
			lastNameInput.text = lastName;
		}
		if( lastNameText != null ) {
			lastNameText.text = lastName;
		}
	}

	private void RandomizeFirstName( bool fCowgirl ) {
		if( fCowgirl ) {
			m_strNameFirstCowgirl = MCommand.MadlibString( "%cc_cowgirlfirstname%" );
		} else {
			m_strNameFirstCowboy = MCommand.MadlibString( "%cc_cowboyfirstname%" );
		}
		ShowFirstName();
	}

	private void RandomizeLastName( bool fCowgirl ) {
		if( fCowgirl ) {
			m_strNameLastCowgirl = MCommand.MadlibString( "%cc_cowboylastname%" );
		} else {
			m_strNameLastCowboy = MCommand.MadlibString( "%cc_cowboylastname%" );
		}
		ShowLastName();
	}

	public string fullname { get { return firstName + " " + lastName; } }
	public string firstName { get { return !isCowgirl ? m_strNameFirstCowboy : m_strNameFirstCowgirl; } }
	public string lastName { get { return !isCowgirl ? m_strNameLastCowboy : m_strNameLastCowgirl; } }

	/// <summary>
	/// An emptied field is refilled with a random name, which RandomizeFirstName also writes back
	/// into the input field.
	/// </summary>
	public void OnFirstNameInputChanged() {
		var strName = firstNameInput.text;
		if( string.IsNullOrEmpty( strName ) ) {
			RandomizeFirstName( isCowgirl );
		} else if ( isCowgirl ) {
			m_strNameFirstCowgirl = strName;
		} else {
			m_strNameFirstCowboy = strName;
		}

		UpdatePosterName();

		if( firstNameText != null ) {
			firstNameText.text = firstName;
		}
	}

	public void OnLastNameInputChanged() {
		var strName = lastNameInput.text;
		if( string.IsNullOrEmpty( strName ) ) {
			RandomizeLastName( isCowgirl );
		} else if( isCowgirl ) {
			m_strNameLastCowgirl = strName;
		} else {
			m_strNameLastCowboy = strName;
		}

		UpdatePosterName();

		if( lastNameText != null ) {
			lastNameText.text = lastName;
		}
	}

	private void UpdatePosterName() {
		if( posterName != null ) {
			posterName.text = fullname;
		}
	}

	public void RandomizeSliders() {
		// Allocated before the slider values are set, because setting a value can fire
		// OnSliderChanged, which reads three entries per slider.
		m_aG = new float[sliders.Length * 3];
		for( int i = 0; i < m_aG.Length; ++i ) {
			// Each control value is drawn from the range rewardBezier.x to rewardBezier.y.
			m_aG[i] = UnityEngine.Random.Range( rewardBezier.x, rewardBezier.y );
		}
		foreach( var slider in sliders ) {
			slider.value = UnityEngine.Random.Range( slider.minValue, slider.maxValue );
		}
		// Every label except the last gets the measure suffix; with three labels the keys are
		// slider1 and slider2 with measure, then slider3 alone.
		for( int i = 0, c = sliderLabels.Length; i < c; ++i ) {
			var strLabel = i == c - 1 ? 
				"%cc_slider"+(i+1)+"%" : 
				"%cc_slider"+(i+1)+"% %cc_measure%";
			sliderLabels[i].text = MCommand.MadlibString( strLabel );
		}
	}

	public void OnPlayButton() {
		if( onPlayButton != null ) {
			onPlayButton();
		}
	}

	public void OnBackButton() {
		if( onBackButton != null ) {
			onBackButton();
		}
	}
}
