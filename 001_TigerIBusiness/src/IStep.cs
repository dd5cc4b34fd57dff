/*
 * Describes one step that turns InputT into OutputT. It carries an ID, a name, a Sequence number,
 * a StepStatus, and the current Locale message with a read-only list of earlier messages. Its
 * three operations, TryBegin, Submit and End, each take the same input type and return an
 * ApiAction of OutputT.
 */
using Rhea.Common;
using System.Collections.Generic;

namespace Tiger.IBusiness
{
    public interface IStep<InputT,OutputT>
    {
        string ID { get; set; }

        string Name { get; set; }

        int Sequence { get; set; }

        StepStatus Status { get; set; }

        Locale Message { get; set; }

        List<Locale> MsgHistory { get; }


        /// <summary>
        /// 尝试执行,用来方便判断执行器是否可以对该次环节执行（判断是否符合该执行器的工作-如并箱、拆箱、扣料）
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        ApiAction<OutputT> TryBegin(InputT input);

        ApiAction<OutputT> Submit(InputT input);

        /// <summary>
        /// 翻转操作，之前的
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        ApiAction<OutputT> End(InputT input);
    }
}
