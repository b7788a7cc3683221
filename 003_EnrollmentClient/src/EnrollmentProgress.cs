namespace EnrollmentClient
{
	using System;
	using System.Collections.Generic;

	using EnrollSvc;

	/// <summary>
	/// The steps of the enrolment wizard, in the order they are taken.
	/// </summary>
	public enum EnrollmentStep
	{
		RequiredSteps,
		OptionalSteps,
		Complete
	}

	/// <summary>
	/// Where the user stands in the enrolment wizard: the step, the question within the step and
	/// the question counts of the interview. It is kept in session state between postbacks.
	/// </summary>
	public class EnrollmentProgress
	{
		private int m_nTotalRequiredQuestions;
		private int m_nMinRequiredQuestions;
		private int m_nTotalOptionalQuestions;
		private int m_nUserSuppliedRequiredQuestions;
		private int m_nUserSuppliedOptionalQuestions;

		private List<EnrollmentStep> m_steps = new List<EnrollmentStep>();
		private int m_nCurrentStep = 0;
		private int m_nCurrentQuestionNumber = 0;
		private SystemQuestion m_oCurrentQuestion = null;
		private bool m_bOptionalQuestionsPrelude = false;

		/// <summary>
		/// The optional step is only taken when the interview has optional questions.
		/// </summary>
		public EnrollmentProgress(int nTotalRequiredQuestions, int nMinRequiredQuestions, int nTotalOptionalQuestions, int nUserSuppliedRequiredQuestions, int nUserSuppliedOptionalQuestions)
		{
			m_nTotalRequiredQuestions = nTotalRequiredQuestions;
			m_nMinRequiredQuestions = nMinRequiredQuestions;
			m_nTotalOptionalQuestions = nTotalOptionalQuestions;
			m_nUserSuppliedRequiredQuestions = nUserSuppliedRequiredQuestions;
			m_nUserSuppliedOptionalQuestions = nUserSuppliedOptionalQuestions;

			m_steps.Add(EnrollmentStep.RequiredSteps);
			if (nTotalOptionalQuestions > 0)
			{
				m_steps.Add(EnrollmentStep.OptionalSteps);
			}
			m_steps.Add(EnrollmentStep.Complete);
		}

		public int MinRequiredQuestions
		{
			get { return m_nMinRequiredQuestions; }
		}

		public int TotalOptionalQuestions
		{
			get { return m_nTotalOptionalQuestions; }
		}

		public int UserSuppliedRequiredQuestions
		{
			get { return m_nUserSuppliedRequiredQuestions; }
		}

		public int UserSuppliedOptionalQuestions
		{
			get { return m_nUserSuppliedOptionalQuestions; }
		}

		/// <summary>
		/// The steps this wizard takes.
		/// </summary>
		public List<EnrollmentStep> Steps
		{
			get { return m_steps; }
		}

		public EnrollmentStep CurrentStep
		{
			get { return m_steps[m_nCurrentStep]; }
		}

		/// <summary>
		/// The current step counted from 1.
		/// </summary>
		public int CurrentStepNumber
		{
			get { return m_nCurrentStep + 1; }
		}

		/// <summary>
		/// The number of questions taken in the current step, counted from 0.
		/// </summary>
		public int CurrentQuestionNumber
		{
			get { return m_nCurrentQuestionNumber; }
		}

		/// <summary>
		/// The questions of the current step not yet taken: the required step asks for the minimum
		/// number of required questions, the optional step for all optional ones.
		/// </summary>
		public int QuestionsRemaining
		{
			get
			{
				int nQuestions = 0;
				if (CurrentStep == EnrollmentStep.RequiredSteps)
				{
					nQuestions = m_nMinRequiredQuestions;
				}
				else if (CurrentStep == EnrollmentStep.OptionalSteps)
				{
					nQuestions = m_nTotalOptionalQuestions;
				}
				return Math.Max(0, nQuestions - m_nCurrentQuestionNumber);
			}
		}

		/// <summary>
		/// Optional questions may always be skipped; required ones only when there are more of them
		/// than the minimum to answer.
		/// </summary>
		public bool CanSkip
		{
			get
			{
				return CurrentStep == EnrollmentStep.OptionalSteps ||
					(CurrentStep == EnrollmentStep.RequiredSteps && m_nTotalRequiredQuestions > m_nMinRequiredQuestions);
			}
		}

		/// <summary>
		/// True between entering the optional step and fetching its first question.
		/// </summary>
		public bool IsOptionalQuestionsPrelude
		{
			get { return m_bOptionalQuestionsPrelude; }
			set { m_bOptionalQuestionsPrelude = value; }
		}

		public SystemQuestion CurrentQuestion
		{
			get { return m_oCurrentQuestion; }
			set { m_oCurrentQuestion = value; }
		}

		/// <summary>
		/// The GUID of the current question, or Guid.Empty when there is none.
		/// </summary>
		public Guid CurrentQuestionGUID
		{
			get { return m_oCurrentQuestion == null ? Guid.Empty : m_oCurrentQuestion.GUID; }
		}

		/// <summary>
		/// True while there is a step after the current one.
		/// </summary>
		public bool CanGotoNextStep()
		{
			return CurrentStep != EnrollmentStep.Complete;
		}

		/// <summary>
		/// True once every question of the current step has been taken.
		/// </summary>
		public bool MustGotoNextStep()
		{
			return QuestionsRemaining == 0;
		}

		public void NextQuestion()
		{
			m_nCurrentQuestionNumber++;
		}

		/// <summary>
		/// Moves to the next step, if any, and to its first question; entering the optional step
		/// starts with its prelude.
		/// </summary>
		public void NextStep()
		{
			if (CanGotoNextStep())
			{
				m_nCurrentStep++;
			}
			m_nCurrentQuestionNumber = 0;
			m_bOptionalQuestionsPrelude = (CurrentStep == EnrollmentStep.OptionalSteps);
		}
	}
}
