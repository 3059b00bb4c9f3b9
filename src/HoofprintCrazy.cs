/*
 * A Hoofprint that starts at a random z rotation. With probability spinProbability it also keeps
 * spinning at a random rate on the dialog clock.
 */
using System ;
using UnityEngine ;

/// <summary>
/// These randomly rotate at the start and have a small chance of spinning.
/// </summary>
public class
HoofprintCrazy
    :  Hoofprint
{
public Transform hoofprintTransform ;

public Vector2 startAngleRange
    ;
[Range(0, 1)]
public float
spinProbability ;
public Vector2 spinRateRange
    ;

private bool   m_fSpin ;
private float  m_wSpin ;

void
Start()
    {
    // Set random orientation.
    m_fSpin = UnityEngine.Random.Range(0 , 1.0f) < spinProbability ;
    // Each magnitude from a range gets a random sign. For example, range (30, 60) yields a value
    // in either -60..-30 or 30..60.
    m_wSpin = UnityEngine.Random.Range(spinRateRange.x , spinRateRange.y) *
              Mathf.Sign(UnityEngine.Random.Range(-1.0f , 1.0f)) ;
    SetAngle(UnityEngine.Random.Range(startAngleRange.x , startAngleRange.y) *
             Mathf.Sign(UnityEngine.Random.Range(-1.0f , 1.0f))) ;
    }
    
private void
SetAngle(float deg)
    {
    Vector3 v = hoofprintTransform.localEulerAngles ;
    v.z = deg ;
    hoofprintTransform.localEulerAngles = v ;
    }

protected override void
Update()
    {
    base.Update() ;

    if ( m_fSpin )
        {
        float z = hoofprintTransform.localEulerAngles.z ;
        // Each frame the angle advances by the rate times the dialog-clock delta, in degrees per
        // unit of that clock.
        SetAngle(z + ClockState.Dt(ClockState.Clock.Dialog) * m_wSpin) ;
        }
    }
}
