/*
 * Forwards a pointer entering a choice to the Select callback, and does nothing while Select is
 * unset.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QuareTor.UI
{
    /// <summary>選択肢にポインターが乗ったら Select を呼び、キー操作のフォーカスをそこへ移させる。</summary>
    public sealed class DialogueChoiceHover : MonoBehaviour, IPointerEnterHandler
    {
        public Action Select { get; set; }

        public void OnPointerEnter(PointerEventData eventData) => Select?.Invoke();
    }
}
