/*
 * Names the kinds of form element, from typed values and media captures to groups, steps and
 * actions; members take integer values from zero in declaration order, so inserting or reordering
 * members shifts every later value.
 */
using System;

namespace Platform.ServiceModel.External
{
    public enum FormElementType
    {
        Text,
        Integer,
        Decimal,
        Date,
        Time,
        DateTime,
        SelectOne,
        SelectMulti,
        Boolean,
        GeoPoint,
        Barcode,
        Image,
        Video,
        Audio,
        RepeatGroup,
        Group,
        Hidden,
        Step,
        Action,
        Nfc,
        Internal,
        FormTask,
        Long,
    }
}
