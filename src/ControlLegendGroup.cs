/*
 * Holds a group id, taken from ControlLegend.activeGroup on Awake, that child legends adopt.
 */
using UnityEngine;

public class ControlLegendGroup : MonoBehaviour
{
    public int group { get; private set; }

    private void Awake()
    {
        group = ControlLegend.activeGroup;
    }

    public void SetGroup(int ctrlgrp)
    {
        group = ctrlgrp;
    }
}
